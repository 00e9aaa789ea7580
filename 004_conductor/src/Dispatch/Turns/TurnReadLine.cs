namespace PriroTec.Conductor.Dispatch.Turns;

// Konsoldan zorunlu bir satir: istem yazilir, bos ya da kapali girdi reddedilir.
public static class TurnReadLine
{
    public static async Task<string> ReadRequiredAsync(string prompt)
    {
        await Console.Out.WriteAsync(prompt);
        var line = (await Console.In.ReadLineAsync())?.Trim();
        return string.IsNullOrEmpty(line)
            ? throw new InvalidOperationException(prompt.Trim() + " (girdi yok)")
            : line;
    }
}
