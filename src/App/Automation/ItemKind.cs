/*
 * Defines item kinds, with zero as Unknown, which is any enum's default value.
 */
namespace App.Automation
{
    public enum ItemKind
    {
        Unknown = 0,
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
        Fifth = 5
    }
}
