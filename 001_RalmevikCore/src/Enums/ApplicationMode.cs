/*
 * Five run modes; each product name has a plain member and a _DEV member.
 */
namespace Ralmevik.Core.Enums
{
    public enum ApplicationMode
    {
        PELRILOR,
        PELRILOR_DEV,
        STYLEGUARD,
        STYLEGUARD_DEV,
        RALMEVIK
    }
}
