/*
 * Holds three boolean flags: user existence, route existence and error.
 */
namespace Ralmevik.Core.Entities
{
    public class ResponseInfo
    {
        public bool isUserExist { get; set; }
        public bool isRouteExist { get; set; }
        public bool isError { get; set; }
    }
}
