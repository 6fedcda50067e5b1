/*
 * Three gender values. Undefined comes first, so it is the default value, zero.
 */
namespace DordeTor.Models
{
    public enum Gender
    {
        Undefined,
        Male,
        Female
    }
}
