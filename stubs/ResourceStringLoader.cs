using System;

/// <summary>
/// Stand-in for the string store of the protected build, which is not part of these sources.
/// Every id gives a placeholder made from the id alone: "S" and the id as it is written, sign
/// included, so -1874769519 gives "S-1874769519". A number or date format reads it as literal
/// text. It holds no text of the real store.
/// </summary>
public static class ResourceStringLoader
{
    public static string LoadString(int id)
    {
        return "S" + id;
    }
}
