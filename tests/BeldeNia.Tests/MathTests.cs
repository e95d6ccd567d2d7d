/*
 * Runs each expression through MATH.Solve and compares the result with the expected value to nine
 * decimal places.
 */
using System;
using Xunit;

namespace BeldeNia.Tests
{
    public class MathTests
    {
        /// <summary>
        /// The factor converts degrees to radians, so the cases work in degrees: SIN[30] gives 0.5
        /// and ATAN[1] gives 45.
        /// </summary>
        static readonly MATH Math = new MATH(System.Math.PI / 180);

        /// <summary>
        /// Power groups from the right, so 2**3**2 is 2**9 = 512. EQ and NE count 1 and 1.0000005
        /// as equal, and 2 AND 1 gives 0 rather than a truth value.
        /// </summary>
        [Theory]
        [InlineData("2+3*4", 14)]
        [InlineData("[2+3]*4", 20)]
        [InlineData("8-3-2", 3)]
        [InlineData("2**3**2", 512)]
        [InlineData("2*3**2", 18)]
        [InlineData("-[2]", -2)]
        [InlineData("2*-3", -6)]
        [InlineData("2*-[3]+1", -5)]
        [InlineData("2**-[2]", 0.25)]
        [InlineData("[-[2]+3]", 1)]
        [InlineData("[-SIN[30]]", -0.5)]
        [InlineData("SQRT[16]+ABS[-3]", 7)]
        [InlineData("COS[60]", 0.5)]
        [InlineData("ATAN[1]", 45)]
        [InlineData("ACOS[0.5]", 60)]
        [InlineData("1 EQ 1.0000005", 1)]
        [InlineData("1 NE 1.0000005", 0)]
        [InlineData("[1 GT 0] AND [2 LT 1]", 0)]
        [InlineData("[1 GT 0] OR [2 LT 1]", 1)]
        [InlineData("2 AND 1", 0)]
        public void Solve(string expression, double expected)
        {
            Assert.Equal(expected, Math.Solve(expression), 9);
        }
    }
}
