namespace PriroTec.Conductor.Status;

public static partial class ScopeWizardComposer
{
    private sealed partial record Basis
    {
        // Taban manifestte kaydin bu uyesi var mi (ad buyuk/kucuk harf duyarsiz).
        public bool HasField(string key, string field) =>
            KeyOf(key) is { } name && Member(Raw[name], field) is not null;
    }
}
