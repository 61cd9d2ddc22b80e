namespace DTMASDXXXX.BL
{
    /// <summary>
    /// Class holds all the numeric constants.
    /// </summary>
    public static class NumericConstants
    {
        #region Constant Declarations
        /// <summary>
        /// This constant value is used represent the integer numeric value 0.
        /// </summary>
        public const int ValueZero = 0;

        /// <summary>
        /// This constant value is used represent the integer numeric value 1.
        /// </summary>
        public const int ValueOne = 1;
        /// <summary>
        /// value for index two
        /// </summary>
        public const int ValueTwo = 2;
        /// <summary>
        /// value for index three
        /// </summary>
        public const int ValueThree = 3;
        /// <summary>
        /// value for index four
        /// </summary>
        public const int ValueFour = 4;
        /// <summary>
        /// value for index five
        /// </summary>
        public const int ValueFive = 5;
        /// <summary>
        /// value for index six
        /// </summary>
        public const int ValueSix = 6;
        /// <summary>
        /// value for index seven
        /// </summary>
        public const int ValueSeven = 7;
        /// <summary>
        /// value for index eight
        /// </summary>
        public const int ValueEight = 8;
        /// <summary>
        /// value for index nine
        /// </summary>
        public const int ValueNine = 9;

        /// <summary>
        /// This constant value is used represent the integer numeric value ten.
        /// </summary>
        public const int ValueTen = 10;
        /// <summary>
        /// This constant value is used represent the integer numeric eleven.
        /// </summary>
        public const int ValueEleven = 11;
        /// <summary>
        /// This constant value is used represent the integer numeric twelve.
        /// </summary>
        public const int ValueTwelve = 12;
        /// <summary>
        /// This constant value is used represent the integer numeric fourteen.
        /// </summary>
        public const int ValueFourteen = 14;
        /// <summary>
        /// This constant value is used represent the integer numeric fifteen.
        /// </summary>
        public const int ValueFifteen = 15;
        /// <summary>
        /// This constant value is used represent the integer numeric sixteen.
        /// </summary>
        public const int ValueSixteen = 16;
        /// <summary>
        /// This constant value is used represent the integer numeric seventeen.
        /// </summary>
        public const int ValueSeventeen = 17;
        /// <summary>
        /// This constant value is used represent the integer numeric eighteen.
        /// </summary>
        public const int ValueEighteen = 18;
        /// <summary>
        /// This constant value is used represent the integer numeric nineteen.
        /// </summary>
        public const int ValueNineteen = 19;

        /// <summary>
        /// This constant value is used represent the integer numeric twenty.
        /// </summary>
        public const int ValueTwenty = 20;

        /// <summary>
        /// This constant value is used represent the integer numeric twenty one.
        /// </summary>
        public const int ValueTwentyOne = 21;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty three.
        /// </summary>
        public const int ValueTwentyThree = 23;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty four.
        /// </summary>
        public const int ValueTwentyFour = 24;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty five.
        /// </summary>
        public const int ValueTwentyFive = 25;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty six.
        /// </summary>
        public const int ValueTwentySix = 26;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty seven.
        /// </summary>
        public const int ValueTwentySeven = 27;
        /// <summary>
        /// This constant value is used represent the integer numeric twenty nine.
        /// </summary>
        public const int ValueTwentyNine = 29;

        /// <summary>
        /// This constant value is used represent the integer numeric thirty.
        /// </summary>
        public const int ValueThirty = 30;
        /// <summary>
        /// This constant value is used represent the integer numeric thirty one.
        /// </summary>
        public const int ValueThirtyOne = 31;
        /// <summary>
        /// This constant value is used represent the integer numeric thirty three.
        /// </summary>
        public const int ValueThirtyThree = 33;
        /// <summary>
        /// This constant value is used represent the integer numeric thirty four.
        /// </summary>
        public const int ValueThirtyFour = 34;
        /// <summary>
        /// This constant value is used represent the integer numeric thirty five.
        /// </summary>
        public const int ValueThirtyFive = 35;
        /// <summary>
        /// This constant value is used represent the integer numeric thirty six.
        /// </summary>
        public const int ValueThirtySix = 36;

        /// <summary>
        /// This constant value is used represent the integer numeric forty.
        /// </summary>
        public const int ValueFourty = 40;
        /// <summary>
        /// This constant value is used represent the integer numeric forty two.
        /// </summary>
        public const int ValueFourtyTwo = 42;
        /// <summary>
        /// This constant value is used represent the integer numeric forty four.
        /// </summary>
        public const int ValueFourtyFour = 44;
        /// <summary>
        /// This constant value is used represent the integer numeric forty six.
        /// </summary>
        public const int ValueFourtySix = 46;
        /// <summary>
        /// This constant value is used represent the integer numeric forty eight.
        /// </summary>
        public const int ValueFourtyEight = 48;
        /// <summary>
        /// This constant value is used represent the integer numeric forty nine.
        /// </summary>
        public const int ValueFourtyNine = 49;

        /// <summary>
        /// This constant value is used represent the integer numeric fifty.
        /// </summary>
        public const int ValueFifty = 50;
        /// <summary>
        /// This constant value is used represent the integer numeric fifty one.
        /// </summary>
        public const int ValueFiftyOne = 51;
        /// <summary>
        /// This constant value is used represent the integer numeric fifty two.
        /// </summary>
        public const int ValueFiftyTwo = 52;
        /// <summary>
        /// This constant value is used represent the integer numeric fifty four.
        /// </summary>
        public const int ValueFiftyFour = 54;
        /// <summary>
        /// This constant value is used represent the integer numeric fifty eight.
        /// </summary>
        public const int ValueFiftyEight = 58;
        /// <summary>
        /// This constant value is used represent the integer numeric sixty.
        /// </summary>
        public const int ValueSixty = 60;
        /// <summary>
        /// This constant value is used represent the integer numeric sixty five.
        /// </summary>
        public const int ValueSixtyFive = 65;
        /// <summary>
        /// This constant value is used represent the integer numeric sixty six.
        /// </summary>
        public const int ValueSixtySix = 66;
        /// <summary>
        /// This constant value is used represent the integer numeric sixty seven.
        /// </summary>
        public const int ValueSixtySeven = 67;
        /// <summary>
        /// This constant value is used represent the integer numeric sixty eight.
        /// </summary>
        public const int ValueSixtyEight = 68;

        /// <summary>
        /// This constant value is used represent the integer numeric seventy.
        /// </summary>
        public const int ValueSeventy = 70;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy one.
        /// </summary>
        public const int ValueSeventyOne = 71;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy three.
        /// </summary>
        public const int ValueSeventyThree = 73;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy four.
        /// </summary>
        public const int ValueSeventyFour = 74;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy five.
        /// </summary>
        public const int ValueSeventyFive = 75;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy six.
        /// </summary>
        public const int ValueSeventySix = 76;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy seven.
        /// </summary>
        public const int ValueSeventySeven = 77;
        /// <summary>
        /// This constant value is used represent the integer numeric seventy nine.
        /// </summary>
        public const int ValueSeventyNine = 79;

        /// <summary>
        /// This constant value is used represent the integer numeric eighty.
        /// </summary>
        public const int ValueEighty = 80;
        /// <summary>
        /// This constant value is used represent the integer numeric eighty three.
        /// </summary>
        public const int ValueEightyThree = 83;
        /// <summary>
        /// This constant value is used represent the integer numeric eighty four.
        /// </summary>
        public const int ValueEightyFour = 84;
        /// <summary>
        /// This constant value is used represent the integer numeric eighty five.
        /// </summary>
        public const int ValueEightyFive = 85;

        /// <summary>
        /// This constant value is used represent the integer numeric ninety eight.
        /// </summary>
        public const int ValueNinetyEight = 98;
        /// <summary>
        /// This constant value is used represent the integer numeric ninety nine.
        /// </summary>
        public const int ValueNinetyNine = 99;

        /// <summary>
        /// This constant value is used represent the integer numeric hundred.
        /// </summary>
        public const int ValueOneHundred = 100;
        /// <summary>
        /// value for 116
        /// </summary>
        public const int ValueOneHundredSixteen = 116;
        /// <summary>
        /// value for 132
        /// </summary>
        public const int ValueOneHundredThirtyTwo = 132;


        /// <summary>
        /// This constant value is used represent the integer numeric thousand.
        /// </summary>
        public const int ValueThousand = 1000;
        #endregion
    }
}
