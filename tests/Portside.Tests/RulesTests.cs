/*
 * Checks the quiet-hour arithmetic in Settings.Unusual, how Kind ranks and describes functions,
 * and lookups in the shipped USB id list.
 */
using Portside.Core;
using Xunit;

namespace Portside.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Today at the given local hour, as Fmt.Unix gives it.
    /// </summary>
    private static long At(int hour) => Fmt.Unix(DateTime.Today.AddHours(hour));

    [Fact]
    public void Quiet_hours_wrap_past_midnight_and_are_off_when_from_equals_to()
    {
        var night = new Settings { QuietFrom = 22, QuietTo = 6 };
        // From 22 to 6 wraps past midnight: 23 and 5 are inside, 6 is not, so the end hour is
        // excluded while the start hour (9 below) is included.
        Assert.True(night.Unusual(At(23)));
        Assert.True(night.Unusual(At(5)));
        Assert.False(night.Unusual(At(6)));
        Assert.False(night.Unusual(At(12)));

        var day = new Settings { QuietFrom = 9, QuietTo = 17 };
        Assert.True(day.Unusual(At(9)));
        Assert.False(day.Unusual(At(17)));

        Assert.False(new Settings { QuietFrom = 3, QuietTo = 3 }.Unusual(At(3)));
    }

    [Fact]
    public void Kind_picks_the_highest_ranked_function_and_describes_the_rest()
    {
        Assert.Equal(Kind.Storage, Kind.Pick(["keyboard", "storage", "other"]));
        Assert.Equal(Kind.Other, Kind.Pick([]));
        // The primary function comes first, with the rest in brackets; for Other, the third
        // argument is the text when it is not empty.
        Assert.Equal("Storage (also keyboard)", Kind.Describe(Kind.Storage, "storage,keyboard", ""));
        Assert.Equal("Smart card reader", Kind.Describe(Kind.Other, "other", "Smart card reader"));
        Assert.Equal("Other", Kind.Describe(Kind.Other, "other", ""));
    }

    [Fact]
    public void The_shipped_usb_id_list_names_vendors_and_products()
    {
        Assert.Equal("SanDisk Corp.", UsbIds.Vendor("0781"));
        Assert.Equal("Ultra", UsbIds.Product("0781", "5581"));
        Assert.Equal("", UsbIds.Vendor("FFFE"));
        Assert.Equal("", UsbIds.Product("0781", "FFFE"));
    }
}
