/*
 * Wraps a number in a unit-specific Msg. Each method stores its double under the name "value",
 * with a key under "units.", and leaves the number unformatted and unconverted.
 */
#pragma warning disable CA1310, CA1863

namespace AlteTor.Localization;

public static partial class L
{
    public static class Units
    {
        /// <summary>
        /// Each unit has its own key, so Km(1) and Au(1) hold the same 1.0 under different keys.
        /// Nothing here converts between units, such as Kelvin and Celsius.
        /// </summary>
        public static Msg Km(double value) => new("units.km", [new MsgArg("value", value)]);

        public static Msg Au(double value) => new("units.au", [new MsgArg("value", value)]);

        public static Msg Days(double value) => new("units.days", [new MsgArg("value", value)]);

        public static Msg Hours(double value) => new("units.hours", [new MsgArg("value", value)]);

        public static Msg Ly(double value) => new("units.ly", [new MsgArg("value", value)]);

        public static Msg Kelvin(double value) => new("units.kelvin", [new MsgArg("value", value)]);

        public static Msg Celsius(double value) => new("units.celsius", [new MsgArg("value", value)]);

        public static Msg Tonnes(double value) => new("units.tonnes", [new MsgArg("value", value)]);

        public static Msg Kilograms(double value) => new("units.kilograms", [new MsgArg("value", value)]);

        public static Msg Grams(double value) => new("units.grams", [new MsgArg("value", value)]);

        public static Msg CubicMetres(double value) => new("units.cubicMetres", [new MsgArg("value", value)]);
    }
}
