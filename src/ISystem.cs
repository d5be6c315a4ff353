namespace Brain
{
    /// <summary>
    /// Platform service giving the system's version (the debug title on iOS).
    /// </summary>
    public interface ISystem
    {
        string version();
    }
}
