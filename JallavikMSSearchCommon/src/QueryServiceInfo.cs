/*
 * Carries the search application name and a URL supplied with a request.
 */
namespace Jallavik.MSSearch.Common
{
    public class QueryServiceInfo
    {   
        public string ApplicationName { get; set; }
    
        public string ApplicationURL { get; set; }
    }
}
