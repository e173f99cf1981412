/*
 * Checks RecurrenceCalculator.Generate, which yields deadlines stepped by the recurrence from a
 * first deadline up to an inclusive limit, keeping the time of day.
 */
namespace TaskReminder.Tests;

public class RecurrenceCalculatorTests
{
    private static readonly DateTime FirstDeadline = new(2026, 3, 5, 9, 30, 0);

    [Theory]
    [InlineData(RecurrenceType.Daily, "2026-03-06 09:30", "2026-03-07 09:30")]
    [InlineData(RecurrenceType.Weekly, "2026-03-12 09:30", "2026-03-19 09:30")]
    [InlineData(RecurrenceType.Monthly, "2026-04-05 09:30", "2026-05-05 09:30")]
    public void Generate_StepsFromTheFirstDeadlineUpToTheLimitInclusive(
        RecurrenceType recurrence,
        string second,
        string third)
    {
        // The limit equals the third expected deadline, so its presence in the result proves the
        // limit is inclusive. For example, weekly gives 5, 12 and 19 March.
        var limit = DateTime.Parse(third);

        var deadlines = RecurrenceCalculator.Generate(FirstDeadline, recurrence, limit).ToList();

        Assert.Equal(new[] { FirstDeadline, DateTime.Parse(second), limit }, deadlines);
    }

    [Fact]
    public void Generate_MonthlyFromTheLastDayKeepsTheDayWhereTheMonthHasIt()
    {
        var first = new DateTime(2026, 1, 31, 8, 0, 0);

        var deadlines = RecurrenceCalculator
            .Generate(first, RecurrenceType.Monthly, new DateTime(2026, 4, 30, 8, 0, 0))
            .ToList();

        // From 31 January, February falls to the 28th, but March is back on the 31st. So each
        // month is counted from the first deadline, not from the previous result.
        Assert.Equal(
            new[]
            {
                first,
                new DateTime(2026, 2, 28, 8, 0, 0),
                new DateTime(2026, 3, 31, 8, 0, 0),
                new DateTime(2026, 4, 30, 8, 0, 0)
            },
            deadlines);
    }

    [Fact]
    public void Generate_NoneYieldsItsOneDeadline_AndAFirstDeadlinePastTheLimitYieldsNothing()
    {
        Assert.Equal(
            new[] { FirstDeadline },
            RecurrenceCalculator.Generate(FirstDeadline, RecurrenceType.None, FirstDeadline.AddYears(1)));

        // A limit one second before the first deadline yields nothing, even for None.
        Assert.Empty(RecurrenceCalculator.Generate(FirstDeadline, RecurrenceType.None, FirstDeadline.AddSeconds(-1)));
        Assert.Empty(RecurrenceCalculator.Generate(FirstDeadline, RecurrenceType.Daily, FirstDeadline.AddSeconds(-1)));
    }
}
