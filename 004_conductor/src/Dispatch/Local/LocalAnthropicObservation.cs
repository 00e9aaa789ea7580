namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Anthropic 送信で観測した model / effort / thinking / max_tokens の値。</summary>
public sealed record LocalAnthropicObservation(
    DateTimeOffset At, string Model, string Effort, string Thinking, long? MaxTokens) : ILocalAnthropicObserved;
