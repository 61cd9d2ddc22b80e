/*
 * Holds named integer constants as compile-time values, with gaps in the series: there is no
 * member for 13, 22 or 28, for example. In the code shown, SaveImageOperation reads ValueTen as
 * the limit below which date and time fields get a leading zero. None of the other members is read
 * there.
 */
namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Being static, the class has no instances. Because the members are const, their values are
    /// copied into the compiled code of each caller. Changing a value here therefore only reaches
    /// other assemblies after they are rebuilt.
    /// </summary>
    public static class NumericConstants
    {
        public const int ValueZero = 0;
        public const int ValueOne = 1;
        public const int ValueTwo = 2;
        public const int ValueThree = 3;
        public const int ValueFour = 4;
        public const int ValueFive = 5;
        public const int ValueSix = 6;
        public const int ValueSeven = 7;
        public const int ValueEight = 8;
        public const int ValueNine = 9;
        /// <summary>
        /// SaveImageOperation compares month, day, hour, minute and second values against this one
        /// and prefixes "0" to anything below it. Changing it changes the width of those fields in
        /// the PDF file name and in the timestamp.
        /// </summary>
        public const int ValueTen = 10;
        public const int ValueEleven = 11;
        public const int ValueTwelve = 12;
        /// <summary>
        /// The series skips 13. A value that has no member has to be added as a new constant, not
        /// taken from a neighbouring name.
        /// </summary>
        public const int ValueFourteen = 14;
        public const int ValueFifteen = 15;
        public const int ValueSixteen = 16;
        public const int ValueSeventeen = 17;
        public const int ValueEighteen = 18;
        public const int ValueNineteen = 19;
        public const int ValueTwenty = 20;
        public const int ValueTwentyOne = 21;
        public const int ValueTwentyThree = 23;
        public const int ValueTwentyFour = 24;
        public const int ValueTwentyFive = 25;
        public const int ValueTwentySix = 26;
        public const int ValueTwentySeven = 27;
        public const int ValueTwentyNine = 29;
        public const int ValueThirty = 30;
        public const int ValueThirtyOne = 31;
        public const int ValueThirtyThree = 33;
        public const int ValueThirtyFour = 34;
        public const int ValueThirtyFive = 35;
        public const int ValueThirtySix = 36;
        public const int ValueFourty = 40;
        public const int ValueFourtyTwo = 42;
        public const int ValueFourtyFour = 44;
        public const int ValueFourtySix = 46;
        public const int ValueFourtyEight = 48;
        public const int ValueFourtyNine = 49;
        public const int ValueFifty = 50;
        public const int ValueFiftyOne = 51;
        public const int ValueFiftyTwo = 52;
        public const int ValueFiftyFour = 54;
        public const int ValueFiftyEight = 58;
        public const int ValueSixty = 60;
        public const int ValueSixtyFive = 65;
        public const int ValueSixtySix = 66;
        public const int ValueSixtySeven = 67;
        public const int ValueSixtyEight = 68;
        public const int ValueSeventy = 70;
        public const int ValueSeventyOne = 71;
        public const int ValueSeventyThree = 73;
        public const int ValueSeventyFour = 74;
        public const int ValueSeventyFive = 75;
        public const int ValueSeventySix = 76;
        public const int ValueSeventySeven = 77;
        public const int ValueSeventyNine = 79;
        public const int ValueEighty = 80;
        public const int ValueEightyThree = 83;
        public const int ValueEightyFour = 84;
        public const int ValueEightyFive = 85;
        public const int ValueNinetyEight = 98;
        public const int ValueNinetyNine = 99;
        public const int ValueOneHundred = 100;
        public const int ValueOneHundredSixteen = 116;
        public const int ValueOneHundredThirtyTwo = 132;
        /// <summary>
        /// This is the largest value in the class. All other members lie between 0 and 132.
        /// </summary>
        public const int ValueThousand = 1000;
    }
}
