namespace DordeTor.Bridavio_Salesforce.Models
{
    /// <summary>
    /// The OAuth2 password-flow answer; access_token is sent as the Bearer of every call.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; }
    }
}
