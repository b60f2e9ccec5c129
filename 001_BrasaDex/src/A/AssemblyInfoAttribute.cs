namespace A
{
    /// <summary>
    /// The constructor ignores its argument, so applying this attribute records nothing readable at
    /// runtime.
    /// </summary>
    internal class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str)
        { }
    }
}
