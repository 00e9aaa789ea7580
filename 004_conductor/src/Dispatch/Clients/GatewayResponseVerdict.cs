namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Veredicto formal da resposta do gateway Conductor-Chat.
/// </summary>
/// <remarks>
/// Veredito de resposta: prosa interpolavel so existe na apresentacao do chamador.
/// O codigo trafega nos extensions do rastro e busca a propria mensagem no catalogo.
/// </remarks>
public sealed record GatewayResponseVerdict
{
    /// <summary>
    /// Cria um veredicto.
    /// </summary>
    /// <param name="Class">Categoria do achado.</param>
    /// <param name="Message">Mensagem do achado.</param>
    /// <param name="Params">Valores da mensagem interpolada do catalogo.</param>
    public GatewayResponseVerdict(
        GatewayResponseClass Class,
        string Message,
        IReadOnlyDictionary<string, object?>? Params = null)
    {
        this.Class = Class;
        this.Message = Message;
        this.Params = Params;
    }

    /// <summary>Categoria do achado.</summary>
    public GatewayResponseClass Class { get; init; }

    /// <summary>Mensagem do achado.</summary>
    public string Message { get; init; }

    /// <summary>Valores da mensagem interpolada do catalogo.</summary>
    public IReadOnlyDictionary<string, object?>? Params { get; init; }

    /// <summary>Codigo de barreira do gateway.</summary>
    public string Code => GatewayResponseClassifier.CodeOf(Class);

    /// <summary>
    /// Indica categorias nas quais o chamador prossegue.
    /// </summary>
    public bool Accepts => Class is GatewayResponseClass.Ok
        or GatewayResponseClass.Unreachable
        or GatewayResponseClass.Timeout
        or GatewayResponseClass.Unauthorized
        or GatewayResponseClass.HttpError;

    /// <summary>
    /// Indica categorias aceitas que merecem aviso ao chamador.
    /// </summary>
    public bool Warns => Accepts && Class is not GatewayResponseClass.Ok;

    /// <summary>
    /// Decompoe o veredicto nos seus componentes.
    /// </summary>
    /// <param name="Class">Categoria do achado.</param>
    /// <param name="Message">Mensagem do achado.</param>
    /// <param name="Params">Valores da mensagem interpolada do catalogo.</param>
    public void Deconstruct(
        out GatewayResponseClass Class,
        out string Message,
        out IReadOnlyDictionary<string, object?>? Params)
    {
        Class = this.Class;
        Message = this.Message;
        Params = this.Params;
    }
}
