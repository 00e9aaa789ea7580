namespace PriroTec.Conductor.Work;

// DAG oturumunun durumu.
public enum WorkSessionStatus { Running, Finished, Failed }
