/// <summary>
/// Declares one private static method, whose body is empty.
/// </summary>
class Module1
{
    /// <summary>
    /// Returns at once and changes no state.
    /// </summary>
    static void ep()
    {
      
    }
}
