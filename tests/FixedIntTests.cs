/*
 * Checks FixedInt, a 16.16 fixed-point number whose raw value fi is the value times 65536, through
 * parsing, construction from parts, arithmetic, square root, capping and operators that mix ints
 * with FixedInts.
 */
using System;
using Xunit;

public class FixedIntTests
{
    [Fact]
    public void ParseAndPartsGiveSixteenSixteenValues()
    {
        // 2.5 × 65536 = 163840; likewise -1.25 gives -81920 and 3 gives 196608.
        Assert.Equal(163840, FixedInt.Parse("2.5").fi);
        Assert.Equal(-81920, FixedInt.Parse("-1.25").fi);
        Assert.Equal(196608, FixedInt.Parse("3").fi);
        // FromParts(1, 500) is 1 plus 500 thousandths, 1.5, so 98304; FromThousandths(250) is
        // 0.25, so 16384.
        Assert.Equal(98304, FixedInt.FromParts(1, 500).fi);
        Assert.Equal(16384, FixedInt.FromThousandths(250).fi);
        Assert.Equal(2.5f, FixedInt.Parse("2.5").ToFloat());
        // ToInt drops the fraction: 2.5 gives 2.
        Assert.Equal(2, FixedInt.Parse("2.5").ToInt());
    }

    [Fact]
    public void MulDivAndSqrt()
    {
        FixedInt two = FixedInt.FromInt(2), three = FixedInt.FromInt(3);
        Assert.Equal(FixedInt.FromInt(6).fi, FixedInt.Mul(two, three).fi);
        // The overloads that take raw ints return a raw int, not a FixedInt.
        Assert.Equal(FixedInt.FromInt(6).fi, FixedInt.Mul(two.fi, three.fi));
        Assert.Equal(FixedInt.Point5.fi, FixedInt.Div(FixedInt.One.fi, two.fi));
        Assert.Equal(FixedInt.FromParts(1, 500).fi, FixedInt.Div(three, two).fi);
        FixedInt x = three;
        // In place: 3 × 2 = 6, then 6 / 3 = 2.
        x.Mul(two);
        x.Div(three);
        Assert.Equal(two.fi, x.fi);

        // A raw divisor of 0 gives 0, while the FixedInt overload throws.
        Assert.Equal(0, FixedInt.Div(FixedInt.One.fi, 0));
        Assert.Throws<DivideByZeroException>(() => FixedInt.Div(FixedInt.One, FixedInt.Zero));

        // Sqrt returns a raw value: √4 = 2, √2.25 = 1.5, √10000 = 100.
        Assert.Equal(FixedInt.FromInt(2).fi, FixedInt.Sqrt(FixedInt.FromInt(4)));
        Assert.Equal(FixedInt.FromParts(1, 500).fi, FixedInt.Sqrt(FixedInt.Parse("2.25")));
        Assert.Equal(FixedInt.FromInt(100).fi, FixedInt.Sqrt(FixedInt.FromInt(10000)));
    }

    [Fact]
    public void CapClampsFromAboveAndOperatorsMixIntsAndFixedInts()
    {
        FixedInt high = FixedInt.FromInt(5), low = FixedInt.FromInt(2);
        // Cap only lowers to the limit: 5 becomes 3 while 2 stays 2, and low is used as 2 below.
        high.Cap(3);
        low.Cap(3);
        Assert.Equal(FixedInt.FromInt(3).fi, high.fi);
        Assert.Equal(FixedInt.FromInt(2).fi, low.fi);

        FixedInt half = FixedInt.Point5;
        Assert.Equal(FixedInt.FromParts(2, 500).fi, (low + half).fi);
        Assert.Equal(FixedInt.FromParts(3, 500).fi, (half + 3).fi);
        Assert.Equal(FixedInt.FromParts(1, 500).fi, (low - half).fi);
        // FromParts(-1, 500) adds its parts, -1 + 0.5 = -0.5, which matches 0.5 - 1: -65536 +
        // 32768 = -32768.
        Assert.Equal(FixedInt.FromParts(-1, 500).fi, (half - 1).fi);
        Assert.Equal(FixedInt.One.fi, (low * half).fi);
        Assert.Equal(FixedInt.FromInt(6).fi, (low * 3).fi);
        // Dividing by a half doubles: 2 / 0.5 = 4.
        Assert.Equal(FixedInt.FromInt(4).fi, (low / half).fi);
        Assert.Equal(FixedInt.One.fi, (low / 2).fi);
    }
}
