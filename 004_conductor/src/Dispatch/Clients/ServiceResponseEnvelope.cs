namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Envelopa de resultado nos servicos Conductor-Chat.
/// </summary>
/// <typeparam name="T">Tipo do resultado.</typeparam>
public sealed record ServiceResponseEnvelope<T>
{
    /// <summary>
    /// Cria uma envelopa.
    /// </summary>
    /// <param name="Succeeded">Indica sucesso do servico remoto.</param>
    /// <param name="Result">Carga tipada.</param>
    /// <param name="Code">Codigo remoto.</param>
    /// <param name="Message">Mensagem remota.</param>
    public ServiceResponseEnvelope(
        bool Succeeded,
        T Result,
        string Code,
        string Message)
    {
        this.Succeeded = Succeeded;
        this.Result = Result;
        this.Code = Code;
        this.Message = Message;
    }

    /// <summary>
    /// Indica sucesso do servico remoto.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// Carga tipada.
    /// </summary>
    public T? Result { get; init; }

    /// <summary>
    /// Codigo remoto.
    /// </summary>
    public string? Code { get; init; }

    /// <summary>
    /// Mensagem remota.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Decompoe a envelopa nos seus componentes.
    /// </summary>
    /// <param name="Succeeded">Indica sucesso do servico remoto.</param>
    /// <param name="Result">Carga tipada.</param>
    /// <param name="Code">Codigo remoto.</param>
    /// <param name="Message">Mensagem remota.</param>
    public void Deconstruct(
        out bool Succeeded,
        out T? Result,
        out string? Code,
        out string? Message)
    {
        Succeeded = this.Succeeded;
        Result = this.Result;
        Code = this.Code;
        Message = this.Message;
    }
}
