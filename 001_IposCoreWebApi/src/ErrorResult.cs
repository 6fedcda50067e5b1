
/*
 * Pairs an error code with its description; the constructor sets both and both stay writable.
 */
namespace IposCoreWebApi
{
    public class ErrorResult
    {

        public ErrorResult(string errorCode, string errorDescription)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }




    }
}
