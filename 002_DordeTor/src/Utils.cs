namespace DordeTor
{
    /// <summary>
    /// Imported by SalesforceIOManager with using static; it calls none of its helpers.
    /// </summary>
    public static class Utils
    {
    }
}
