/*
 * Holds index, start, end and replacement values, all kept as strings.
 */
namespace Ralmevik.Core.Entities
{
    public class ServerResponce
    {
        public string index { get; set; }
        public string startPos { get; set; }
        public string endPos { get; set; }
        public string replacement { get; set; }
    }
}
