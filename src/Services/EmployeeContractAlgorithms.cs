/*
 * Pure static rules for employee pay and contract timing: a minimum daily salary by kind and role,
 * a restocker's carry count from salary and yesterday's meals, and day arithmetic for expiry, one
 * renewal grace day, then removal.
 */
using System;

namespace CommercializationOfStardewValley.Services
{
    public static class EmployeeContractAlgorithms
    {
        public const int MinimumEmployeeSalary = 1000;
        public const int EmployeeSalaryStep = 500;
        private const string RestockerRole = "restocker";

        /// <summary>
        /// Pets and restockers, matched case-insensitively, have no salary floor.
        /// </summary>
        public static int GetMinimumDailySalary(string employeeKind, string role)
        {
            if (string.Equals(employeeKind, "Pet", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, RestockerRole, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return MinimumEmployeeSalary;
        }

        public static int CalculateRestockCarryCount(int dailySalary, int previousDayMealCount)
        {
            // Each full 500 above 1000 adds one item: 2600 gives 3, plus two meals makes 6; lower
            // salaries add 0.
            long salaryBonus = Math.Max(0L, (dailySalary - (long)MinimumEmployeeSalary) / EmployeeSalaryStep);
            long mealBonus = Math.Max(0, previousDayMealCount);
            // Summed in long and capped at int.MaxValue.
            return (int)Math.Min(int.MaxValue, 1L + salaryBonus + mealBonus);
        }

        public static int CountPreviousDayMeals(int currentDay, int lastLunchDay, int lastDinnerDay)
        {
            int previousDay = currentDay - 1;
            int meals = lastLunchDay == previousDay ? 1 : 0;
            if (lastDinnerDay == previousDay)
            {
                meals++;
            }

            return meals;
        }

        public static bool IsExpired(int hiredDay, int contractDays, int day)
        {
            // With hiredDay 10 and contractDays 5, day 16 is expired and is the grace day; removal
            // starts at 17.
            return hiredDay >= 0 && contractDays > 0 && day > hiredDay + contractDays;
        }

        public static bool IsRenewalGraceDay(int hiredDay, int contractDays, int day)
        {
            return IsExpired(hiredDay, contractDays, day) && day == hiredDay + contractDays + 1;
        }

        public static bool ShouldRemoveRecord(int hiredDay, int contractDays, int day)
        {
            return IsExpired(hiredDay, contractDays, day) && day > hiredDay + contractDays + 1;
        }

        public static int GetRemainingDays(int hiredDay, int contractDays, int day)
        {
            // On or before the hire day the whole term remains; day 15 in that example leaves 1.
            if (hiredDay < 0 || day <= hiredDay)
            {
                return Math.Max(0, contractDays);
            }

            return Math.Max(0, hiredDay + contractDays - day + 1);
        }
    }
}
