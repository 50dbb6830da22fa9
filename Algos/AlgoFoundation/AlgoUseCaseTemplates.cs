namespace AlgoFoundation
{
    /// <summary>
    /// Use case templates of an algorithm.
    /// </summary>
    public class AlgoUseCaseTemplates
    {
    }
}
