/// <summary>
/// Fixture type for the configured-update tests: Use calls Add and two Give overloads, whose IL the
/// tests rewrite into static Count and into Take with receiver and first argument swapped; other
/// bodies are never inspected.
/// </summary>
public class Counter
{
    public int Total;

    public void Add(int amount, int times)
    {
        Total += amount * times;
    }

    public static void Count(int amount, int times)
    {
    }

    public void Give(Counter other)
    {
        other.Total += Total;
    }

    public void Take(Counter other)
    {
        Total += other.Total;
    }

    public void Give(Counter other, int amount, int times)
    {
        other.Add(amount, times);
    }

    public void Take(Counter other, int amount, int times)
    {
        Add(amount, times);
    }

    public void Use(Counter other)
    {
        Add(1, 2);
        Give(other);
        Give(other, 3, 4);
    }
}
