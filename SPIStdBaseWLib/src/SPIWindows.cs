namespace SPIStdBaseWLib
{
    /// <summary>
    /// Windows helpers' source class. Callers name it only in a using alias and call nothing
    /// on it.
    /// </summary>
    public static class SPIWindows
    {
    }

    /// <summary>
    /// Standard strings' source class. Callers name it only in a using alias and call nothing
    /// on it.
    /// </summary>
    public static class MELRADEXStrings
    {
    }
}
