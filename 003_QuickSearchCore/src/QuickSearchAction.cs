namespace QuickSearchCore
{
    public enum QuickSearchAction
    {
        Translation,
        Speller
    }
}
