/*
 * Three default actions, with Translate and Correct naming the first two values.
 */
namespace QuickSearchCore
{
    public enum QuickSearchAction
    {
        Translation,
        Speller,
        VelderixChat,
        Translate = Translation,
        Correct = Speller
    }
}
