/// <summary>
/// Extension method that turns a bool into "1" for true and "0" for false.
/// </summary>
public static class BooleanExtensions
{
    public static string To10String(this bool value)
    {
        return value ? "1" : "0";
    }
}
