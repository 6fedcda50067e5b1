namespace DordeTor.Models
{
    /// <summary>
    /// The partners data comes from or goes to; each name is also the partner argument and the
    /// suffix of its logger section.
    /// </summary>
    public enum ApiEntitySource
    {
        IPOS,
        DALMERIO,
        SHPAP,
        MIRODOR,
        DALVIFEN,
        SEL
    }
}
