namespace SelveNor
{
    /// <summary>
    /// The server API an <see cref="IActionWithLogin"/> runs its actions against.
    /// </summary>
    public interface ISelveNorAPI2
    {
    }
}
