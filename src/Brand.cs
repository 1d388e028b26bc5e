using System.Drawing;

/// <summary>
/// Fixed branding constants; Accent is the RGB brand colour used by the forms.
/// </summary>
static class Brand
{
    public const string Server = "wss://remote.modrykamen.example";
    public const string Company = "Modrý Kameň, s.r.o.";
    public const string Short = "Modrý Kameň";
    public const string AppName = "Pomoc Modrý Kameň";
    public const string Copyright = "© 2026 Modrý Kameň, s.r.o. Všetky práva vyhradené.";
    public const string PrivacyUrl = "https://modrykamen.example/ochrana-udajov.html";
    public const string Phone = "";
    public static readonly Color Accent = Color.FromArgb(215, 31, 38);
}
