namespace BeldeNia
{
    //macro variable: Name is its number without '#'
    public class ncVar
    {
        public string Name;
        public object Value;
    }
}
