namespace Zallevia.Timetable.Service.Settings;

public sealed class CustomApiOptions
{
    // Default for the daemons running locally during dev
    public string BaseUrl { get; set; } = "https://localhost:7075";
}
