// Stand-in for the game (StardewValley): a date of the game's calendar (four seasons of 28 days a year).
namespace StardewValley;

public class WorldDate
{
    public const int DaysPerSeason = 28;

    public WorldDate(int year, Season season, int dayOfMonth)
    {
        this.Year = year;
        this.Season = season;
        this.DayOfMonth = dayOfMonth;
    }

    public int Year { get; set; }

    public Season Season { get; set; }

    public int DayOfMonth { get; set; }

    /// <summary>Days since the first day of the first spring (0 on that day).</summary>
    public int TotalDays => ((this.Year - 1) * 4 + (int)this.Season) * DaysPerSeason + this.DayOfMonth - 1;

    /// <summary>The first of each season is a Monday.</summary>
    public DayOfWeek DayOfWeek => (DayOfWeek)(this.DayOfMonth % 7);

    public override string ToString() => $"Year {this.Year}, {this.Season} {this.DayOfMonth}";
}
