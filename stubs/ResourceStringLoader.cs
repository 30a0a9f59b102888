using System;

/// <summary>
/// Stand-in for the string store of the protected build, which is not part of these sources.
/// Every id gives a placeholder made from the id alone: "S" and the id's digits, so -1874769519
/// gives "S1874769519". It holds no text of the real store.
/// </summary>
public static class ResourceStringLoader
{
    public static string LoadString(int id)
    {
        return "S" + Math.Abs((long)id);
    }
}
