using System;

namespace HydroPal.Models
{
    public enum Gender
    {
        Male,
        Female,
        Other
    }

    /// <summary>
    /// Only Weight and Age feed CalculateWaterIntake; Height and Gender are stored but never read
    /// by the goal calculation.
    /// </summary>
    public class User
    {
        public DateTime DateOfBirth { get; set; }
        public double Height { get; set; } // in cm
        public double Weight { get; set; } // in kg
        public Gender Gender { get; set; }
        public double DailyWaterGoal { get; set; } // in ml
        
        // Properties for weather-based adjustments
        public double BaseWaterGoal { get; set; } // in ml, without weather adjustments
        public string City { get; set; } // User's city for weather forecasts
        public bool UseWeatherAdjustment { get; set; } = true; // Whether to adjust water intake based on weather
        
        // Age is calculated from DateOfBirth
        public int Age => DateTime.Today.Year - DateOfBirth.Year - 
                         (DateOfBirth.Date > DateTime.Today.AddYears(-(DateTime.Today.Year - DateOfBirth.Year)) ? 1 : 0);
        
        /// <summary>
        /// Leaves BaseWaterGoal and DailyWaterGoal at 0 until CalculateWaterIntake is called.
        /// </summary>
        public User()
        {
            // For deserialization
            City = string.Empty;
        }
        
        /// <summary>
        /// The goals reflect the values at construction, so a later change to Weight needs another
        /// CalculateWaterIntake call.
        /// </summary>
        public User(DateTime dateOfBirth, double height, double weight, Gender gender)
        {
            DateOfBirth = dateOfBirth;
            Height = height;
            Weight = weight;
            Gender = gender;
            City = string.Empty;
            UseWeatherAdjustment = true;
            
            // Calculate initial water goal
            CalculateWaterIntake();
        }
        
        // Calculates water intake including BaseWaterGoal
        public void CalculateWaterIntake()
        {
            // Simple formula: 30 ml per kg of body weight
            BaseWaterGoal = Weight * 30; // 30 ml per kg is a reasonable baseline
            
            // Adjust for age (older people need slightly less)
            if (Age > 65)
            {
                // Applied before rounding: 70 kg over 65 gives 2100 × 0.9 = 1890, rounded to 1900
                // ml. Math.Round sends midpoints to even, so 1850 becomes 1800.
                BaseWaterGoal *= 0.9;
            }
            
            // Round to the nearest 100 ml
            BaseWaterGoal = Math.Round(BaseWaterGoal / 100) * 100;
            
            // Initially, daily goal equals base goal (will be adjusted by weather if applicable)
            DailyWaterGoal = BaseWaterGoal;
        }
    }
} 
