// usinglerin andigi, bu parcada hic tur tasimayan ad alanlari: bos bildirim, yalniz using cozulsun diye.
namespace PriroTec.Conductor.Installation { }
