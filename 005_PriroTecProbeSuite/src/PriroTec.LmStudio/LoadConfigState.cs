namespace PriroTec.LmStudio;

/// <summary>Disk config okumasinin durumu. Found/Ok/Readable/SingleMatched ayni durumun adlaridir.</summary>
public enum LoadConfigState
{
    Found,
    Ok = Found,
    Readable = Found,
    SingleMatched = Found,
    /// <summary>Modele ait config dosyasi yok: LM Studio varsayilanlari gecerli.</summary>
    None,
    /// <summary>Birden cok dosya eslesti: hangisinin gecerli oldugu belirsiz.</summary>
    Ambiguous,
    /// <summary>Dosya var ama cozulemedi.</summary>
    Unreadable,
    PinUnreadable,
    PinnedConfigMissing,
}
