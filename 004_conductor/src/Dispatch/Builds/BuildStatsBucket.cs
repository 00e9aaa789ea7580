namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>時間バケット 1 件（roadmap 0022 <c>BuildStatsBucket</c>）。<c>Start</c> は world 時計（0019 SimClock）の
/// <c>BucketStartsAt</c> または count モードの集計窓始点、<c>End</c> はその終点（排他）。各 bucket の group の和は
/// volume と一致（group の Sum が混ざらない契約は <c>BuildStats.Aggregate</c> の整数加算で成立）。</summary>
public sealed record BuildStatsBucket(
    DateTimeOffset Start,
    DateTimeOffset End,
    BuildStatsVolume Volume,
    BuildStatsOccupancy Occupancy,
    BuildStatsDurations Durations,
    IReadOnlyList<BuildStatsGroup> Groups);

/// <summary>bottleneck 窓の待機理由分布（lane の占有機序 3 種 + <c>unknown</c>。
/// <c>ConductorLaneManager.ClassifyJobWait</c> の分類と同値。<c>NoWait</c> は防衛的分岐、通常 promote では
/// 立たない）。<c>CriticalPathProbeService</c> の 6 分類とは別物（roadmap 0019 4.10）。</summary>
public sealed record BuildWaitReasons(int SlotFull, int TreeBusy, int NoWait, int Unknown, int AcceptSlotFull);

/// <summary>queue_peak で定義した bottleneck とその待機理由（roadmap 0022 <c>BuildStatsBottleneck</c>）。
/// 窓は active キューが非空だった ts 列の先頭..末尾。peak ts が空なら返らない。</summary>
public sealed record BuildStatsBottleneck(
    DateTimeOffset Start,
    DateTimeOffset End,
    int QueuePeak,
    BuildWaitReasons WaitReasons);

/// <summary>サマリ指標（roadmap 0022 <c>BuildStatsSummary</c>）。<c>PeakHourAt</c>/<c>QueuePeakAt</c> は最初に達したバケット始点 / ts。
/// count モードなら <c>DequeuedAt</c> による近似。<c>FullMs</c>/<c>WaitShare</c>/<c>WaitP90Ms</c> は算出できない場合
/// <c>null</c>。<c>WaitShare</c> は <c>min(1.0, Σwait / (window_seconds × slot_max))</c>。</summary>
public sealed record BuildStatsSummary(
    BuildStatsVolume Volume,
    int PeakHourJobs,
    DateTimeOffset? PeakHourAt,
    int QueuePeak,
    DateTimeOffset? QueuePeakAt,
    long? FullMs,
    double? WaitShare,
    long? WaitP90Ms);

/// <summary>lane ごとの概要（<c>BuildStatsValue</c> の per-lane 行、<c>ORDER BY lane</c>）。
/// <c>WaitP90Ms</c>/<c>RunP50Ms</c> は nearest-rank（<c>VolumeAgg.Percentiles</c> 共有）。</summary>
public sealed record BuildStatsLaneRow(
    string Lane,
    int Jobs,
    long? WaitP90Ms,
    long? RunP50Ms,
    BuildWaitReasons WaitReasons);
