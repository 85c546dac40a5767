// Stand-in for WeatherRegistry: the name of a level's current weather.
namespace WeatherRegistry
{
    public static class WeatherManager
    {
        public static string GetCurrentWeatherName(SelectableLevel level) => level == null ? "None" : level.currentWeather.ToString();
    }
}
