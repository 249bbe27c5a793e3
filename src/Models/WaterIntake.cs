/*
 * Records single drinks and rolls them up per day: each WaterIntake gets a fresh Id and the
 * current local time when built, and DailyWaterSummary collects one calendar day's intakes and
 * measures progress toward a goal.
 */
using System;
using System.Collections.Generic;

namespace HydroPal.Models
{
    public class WaterIntake
    {
        public Guid Id { get; set; }
        public DateTime Timestamp { get; set; }
        public double Amount { get; set; } // in ml
        public string Note { get; set; } = string.Empty;

        public WaterIntake()
        {
            Id = Guid.NewGuid();
            Timestamp = DateTime.Now;
        }

        public WaterIntake(double amount, string note = "")
        {
            Id = Guid.NewGuid();
            Timestamp = DateTime.Now;
            Amount = amount;
            Note = note;
        }
    }

    public class DailyWaterSummary
    {
        public DateTime Date { get; set; }
        public double TotalAmount { get; set; } // in ml
        public double GoalAmount { get; set; } // in ml
        /// <summary>
        /// Capped at 100, and 0 for a goal of zero or less; for example 2500 ml against a 2000 ml
        /// goal gives 125, shown as 100.
        /// </summary>
        public double CompletionPercentage => GoalAmount > 0 ? Math.Min(100, (TotalAmount / GoalAmount) * 100) : 0;
        public List<WaterIntake> Intakes { get; set; } = new List<WaterIntake>();

        public DailyWaterSummary(DateTime date, double goalAmount)
        {
            Date = date.Date;
            GoalAmount = goalAmount;
            TotalAmount = 0;
        }

        public void AddIntake(WaterIntake intake)
        {
            // Keeps TotalAmount equal to the sum of Intakes; adding to the list directly skips the
            // total.
            Intakes.Add(intake);
            TotalAmount += intake.Amount;
        }
    }
}
