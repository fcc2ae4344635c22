/*
 * WPF converters that size input fields from the panel width and place marks and spans on a slider
 * track. FieldWidthConverter picks fixed widths from the bound width and a kind parameter. The two
 * track converters read a value or pair of values, the slider's lo and hi and the track width,
 * clean each number with TrackMath.Num and map it to a pixel offset with TrackMath.At, which keeps
 * half a thumb of margin at each end. None of them convert back: the width converter returns
 * Binding.DoNothing and the track converters return null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Brasanix.Module.Flex.Ui {

    /// <summary>Ширина поля по ширине панели: «list», «msg» или обычное поле.</summary>
    public sealed class FieldWidthConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A width that is not a double, or is NaN, falls back to 360, which counts as narrow.
            double width = value is double && !double.IsNaN((double)value) ? (double)value : 360.0;
            bool wide = width >= 460.0;
            string kind = parameter as string;
            if (string.Equals(kind, "list", StringComparison.Ordinal)) return wide ? 200.0 : 148.0;
            // A «msg» field has three widths: 460 or more gives 150, 340 up to 460 gives 110, and
            // anything below gives 68. A 400-wide panel therefore gets 110.
            if (string.Equals(kind, "msg", StringComparison.Ordinal)) return wide ? 150.0 : width >= 340.0 ? 110.0 : 68.0;
            return wide ? 104.0 : 88.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return Binding.DoNothing;
        }
    }

    /// <summary>Положение метки на дорожке ползунка.</summary>
    public sealed class TrackAtConverter : IMultiValueConverter {
        /// <summary>
        /// Thumb width in pixels; TrackMath.At keeps every position at least half of it from each
        /// end of the track.
        /// </summary>
        internal const double Thumb = 12.0;

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            double at, lo, hi, width;
            // Expects at, lo, hi and width in that order; fewer than four values yield offset 0.
            if (!TrackMath.Read(values, 0, out at, out lo, out hi, out width)) return 0.0;
            return TrackMath.At(at, lo, hi, width) - 1.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            return null;
        }
    }

    /// <summary>Начало или ширина («width») отрезка на дорожке ползунка.</summary>
    public sealed class TrackSpanConverter : IMultiValueConverter {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
            // Values are from, to, lo, hi and width; fewer than five yield 0 for both the start
            // and the width.
            if (values == null || values.Length < 5) return 0.0;
            double from = TrackMath.Num(values[0]);
            double to = TrackMath.Num(values[1]);
            double lo = TrackMath.Num(values[2]);
            double hi = TrackMath.Num(values[3]);
            double width = TrackMath.Num(values[4]);
            double start = TrackMath.At(from, lo, hi, width);
            double end = TrackMath.At(to, lo, hi, width);
            // The width is clamped at zero, so a span whose end lies before its start collapses
            // instead of going negative.
            return string.Equals(parameter as string, "width", StringComparison.Ordinal) ? Math.Max(0.0, end - start) : start;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
            return null;
        }
    }

    internal static class TrackMath {
        public static double Num(object value) {
            // NaN and infinities become 0 so a bad binding value cannot throw the mark off the
            // track; boxed ints are widened, and any other type gives 0.
            if (value is double) {
                double number = (double)value;
                if (!double.IsNaN(number) && !double.IsInfinity(number)) return number;
                return 0.0;
            }
            if (value is int) return (int)value;
            return 0.0;
        }

        public static bool Read(object[] values, int start, out double at, out double lo, out double hi, out double width) {
            at = lo = hi = width = 0.0;
            if (values == null || values.Length < start + 4) return false;
            at = Num(values[start]);
            lo = Num(values[start + 1]);
            hi = Num(values[start + 2]);
            width = Num(values[start + 3]);
            return true;
        }

        public static double At(double value, double lo, double hi, double width) {
            double range = hi - lo;
            // An empty or inverted range, or a track no wider than the thumb, pins every value at
            // half a thumb (6).
            if (range <= 0.0 || width <= TrackAtConverter.Thumb) return TrackAtConverter.Thumb / 2;
            double share = (value - lo) / range;
            // Values outside the range are clamped to the ends. Example: value 50, lo 0, hi 100,
            // width 212 gives share 0.5 and 6 + 0.5 × 200 = 106.
            share = Math.Max(0.0, Math.Min(1.0, share));
            return TrackAtConverter.Thumb / 2 + share * (width - TrackAtConverter.Thumb);
        }
    }
}
