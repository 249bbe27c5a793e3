/*
 * Maps the weather service's JSON reply onto objects through JsonPropertyName attributes:
 * WeatherData holds the location, current conditions, an optional success flag and an error block,
 * and HasError tells an error reply from a real one. WeatherService deserializes into these types
 * and fills any null members before returning them.
 */
using System;
using System.Text.Json.Serialization;

namespace HydroPal.Models
{
    public class WeatherData
    {
        [JsonPropertyName("location")]
        public Location Location { get; set; }

        [JsonPropertyName("current")]
        public Current Current { get; set; }

        /// <summary>
        /// Nullable, so a reply without the success field leaves it null rather than false.
        /// </summary>
        [JsonPropertyName("success")]
        public bool? Success { get; set; }

        [JsonPropertyName("error")]
        public ErrorInfo Error { get; set; }
        
        /// <summary>
        /// Pre-creating Location and Current keeps them non-null when the JSON omits those fields;
        /// an explicit JSON null still overwrites them.
        /// </summary>
        public WeatherData()
        {
            Location = new Location();
            Current = new Current();
        }
        
        /// <summary>
        /// An error block with an empty or missing info text counts as no error.
        /// </summary>
        public bool HasError => Error != null && !string.IsNullOrEmpty(Error.Info);
    }

    public class Current
    {
        [JsonPropertyName("temperature")]
        public int Temperature { get; set; }

        [JsonPropertyName("weather_descriptions")]
        public string[] WeatherDescriptions { get; set; } = Array.Empty<string>();

        [JsonPropertyName("is_day")]
        public string IsDay { get; set; } = string.Empty;

        [JsonPropertyName("weather_icons")]
        public string[] WeatherIcons { get; set; } = Array.Empty<string>();
        
        [JsonPropertyName("humidity")]
        public int Humidity { get; set; }
        
        [JsonPropertyName("feelslike")]
        public int FeelsLike { get; set; }
    }

    public class Location
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("country")]
        public string Country { get; set; } = string.Empty;

        [JsonPropertyName("region")]
        public string Region { get; set; } = string.Empty;

        [JsonPropertyName("lat")]
        public string Latitude { get; set; } = string.Empty;

        [JsonPropertyName("lon")]
        public string Longitude { get; set; } = string.Empty;

        [JsonPropertyName("localtime")]
        public string LocalTime { get; set; } = string.Empty;
    }

    public class ErrorInfo
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; } = string.Empty;

        [JsonPropertyName("info")]
        public string Info { get; set; } = string.Empty;
    }
} 
