namespace Elvitia.Srv.Setup;

/// <summary>
/// The few newer-.NET members the form and <see cref="Elevation"/> call, for the net48 build that Windows
/// Forms needs. .NET Framework's TextBox has no placeholder, so the hint becomes the box's accessible description.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.AccessibleDescription ?? "";
            set => box.AccessibleDescription = value;
        }
    }

    extension(Environment)
    {
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument)
        {
            if (argument is null) throw new ArgumentNullException(nameof(argument));
        }
    }

    extension(string)
    {
        public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
    }

    /// <summary>Only ordinal replacement is called for, and .NET Framework's Replace is ordinal.</summary>
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison) =>
        value.Replace(oldValue, newValue);
}
