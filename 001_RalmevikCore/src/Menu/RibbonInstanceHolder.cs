/*
 * Static slot holding one Ribbon reference; it reads null until assigned.
 */
namespace Ralmevik.Core.Menu
{
    public static class RibbonInstanceHolder
    {
        public static Ribbon RibbonInstance { get; set; }
    }
}
