/*
 * Defines the value types for a surveyed polygon: terrain points with an optional height, polygon
 * sides that link two vertex indices, rings that group sides with their area and perimeter, and an
 * aggregate result that holds an exterior ring, holes, an origin point and a height flag. The two
 * structs implement their own text formatting, field-by-field equality, hashing and
 * deconstruction. SglResult derives hectares from Area and rounds them through
 * SglMath.RoundHectares.
 */
using System;
using System.Collections.Generic;
using System.Text;


namespace JalteTia.Geo.Sgl;


/// <summary>Terrain point. Height is optional.</summary>
public readonly struct SglPoint(double Latitude, double Longitude, double? Height = null) : IEquatable<SglPoint>
{
   /// <summary>
   /// The primary constructor parameters seed these init-only properties, so an object initializer
   /// or with-expression can still replace them.
   /// </summary>
   public double Latitude { get; init; } = Latitude;
   public double Longitude { get; init; } = Longitude;
   /// <summary>
   /// A null Height means no height was given; under Nullable equality it matches only another null
   /// Height.
   /// </summary>
   public double? Height { get; init; } = Height;


   public override string ToString()
   {
      var b = new StringBuilder();
      b.Append(nameof(SglPoint));
      b.Append(" {");
      // PrintMembers always returns true, so a space always comes before the closing brace, giving
      // "SglPoint { Latitude = 1, Longitude = 2, Height = 3 }".
      if (PrintMembers(b))
         b.Append(' ');
      b.Append('}');
      return b.ToString();
   }


   private bool PrintMembers(StringBuilder b)
   {
      b.Append(nameof(Latitude));
      b.Append(" = ");
      // double.ToString() uses the current culture, so the decimal separator follows the thread
      // culture, and 1.5 may print as "1,5".
      b.Append(Latitude.ToString());
      b.Append(", ");
      b.Append(nameof(Longitude));
      b.Append(" = ");
      b.Append(Longitude.ToString());
      b.Append(", ");
      b.Append(nameof(Height));
      b.Append(" = ");
      // A null Height prints as empty text, which leaves "Height = " with nothing after it.
      b.Append(Height.ToString());
      return true;
   }


   public static bool operator !=(SglPoint left, SglPoint right)
   {
      return !(left == right);
   }


   public static bool operator ==(SglPoint left, SglPoint right)
   {
      return left.Equals(right);
   }


   public override int GetHashCode()
   {
      // Each field hash is multiplied by the constant and added to the next one in turn; overflow
      // wraps under the default unchecked context.
      return
         (((EqualityComparer<double>.Default.GetHashCode(Latitude) * -1521134295) +
           EqualityComparer<double>.Default.GetHashCode(Longitude)) * -1521134295) +
         EqualityComparer<double?>.Default.GetHashCode(Height);
   }


   public override bool Equals(object? obj)
   {
      return obj is SglPoint point && Equals(point);
   }


   public bool Equals(SglPoint other)
   {
      // The default comparer calls double.Equals, so two NaN latitudes count as equal here, unlike
      // with ==, which keeps equality consistent with the hash.
      return EqualityComparer<double>.Default.Equals(Latitude, other.Latitude) &&
             EqualityComparer<double>.Default.Equals(Longitude, other.Longitude) &&
             EqualityComparer<double?>.Default.Equals(Height, other.Height);
   }


   public void Deconstruct(out double Latitude, out double Longitude, out double? Height)
   {
      Latitude = this.Latitude;
      Longitude = this.Longitude;
      Height = this.Height;
   }
}


/// <summary>One polygon side.</summary>
public readonly struct SglSide(int From, int To, double Distance, double Azimuth, double GeodeticAzimuth) : IEquatable<SglSide>
{
   /// <summary>
   /// From and To are plain integers, and nothing here checks them against any vertex list.
   /// </summary>
   public int From { get; init; } = From;
   public int To { get; init; } = To;
   public double Distance { get; init; } = Distance;
   public double Azimuth { get; init; } = Azimuth;
   public double GeodeticAzimuth { get; init; } = GeodeticAzimuth;


   public override string ToString()
   {
      var b = new StringBuilder();
      b.Append(nameof(SglSide));
      b.Append(" {");
      if (PrintMembers(b))
         b.Append(' ');
      b.Append('}');
      return b.ToString();
   }


   private bool PrintMembers(StringBuilder b)
   {
      b.Append(nameof(From));
      b.Append(" = ");
      b.Append(From.ToString());
      b.Append(", ");
      b.Append(nameof(To));
      b.Append(" = ");
      b.Append(To.ToString());
      b.Append(", ");
      b.Append(nameof(Distance));
      b.Append(" = ");
      b.Append(Distance.ToString());
      b.Append(", ");
      b.Append(nameof(Azimuth));
      b.Append(" = ");
      b.Append(Azimuth.ToString());
      b.Append(", ");
      b.Append(nameof(GeodeticAzimuth));
      b.Append(" = ");
      b.Append(GeodeticAzimuth.ToString());
      return true;
   }


   public static bool operator !=(SglSide left, SglSide right)
   {
      return !(left == right);
   }


   public static bool operator ==(SglSide left, SglSide right)
   {
      return left.Equals(right);
   }


   public override int GetHashCode()
   {
      // The same multiply-and-add fold runs over the five fields in the order From, To, Distance,
      // Azimuth, GeodeticAzimuth, so swapping From and To changes the hash.
      return ((((((EqualityComparer<int>.Default.GetHashCode(From) * -1521134295) +
                EqualityComparer<int>.Default.GetHashCode(To)) * -1521134295) +
               EqualityComparer<double>.Default.GetHashCode(Distance)) * -1521134295) +
             EqualityComparer<double>.Default.GetHashCode(Azimuth)) * -1521134295 +
             EqualityComparer<double>.Default.GetHashCode(GeodeticAzimuth);
   }


   public override bool Equals(object? obj)
   {
      return obj is SglSide side && Equals(side);
   }


   public bool Equals(SglSide other)
   {
      // The comparison stops at the first field that differs, and it treats NaN as equal to NaN in
      // the same way as SglPoint.
      return EqualityComparer<int>.Default.Equals(From, other.From) &&
             EqualityComparer<int>.Default.Equals(To, other.To) &&
             EqualityComparer<double>.Default.Equals(Distance, other.Distance) &&
             EqualityComparer<double>.Default.Equals(Azimuth, other.Azimuth) &&
             EqualityComparer<double>.Default.Equals(GeodeticAzimuth, other.GeodeticAzimuth);
   }


   public void Deconstruct(out int From, out int To, out double Distance, out double Azimuth,
                           out double GeodeticAzimuth)
   {
      From = this.From;
      To = this.To;
      Distance = this.Distance;
      Azimuth = this.Azimuth;
      GeodeticAzimuth = this.GeodeticAzimuth;
   }
}


/// <summary>A single polygon ring with precomputed geometry values.</summary>
public sealed record SglRing(double Area, double Perimeter, IReadOnlyList<SglSide> Sides);


/// <summary>Aggregated surveyed polygon result.</summary>
public sealed record SglResult(double Area, double Perimeter, SglRing Exterior, IReadOnlyList<SglRing> Holes,
                               SglPoint Origin, bool UsedHeight)
{
   /// <summary>
   /// Area is divided by 10000, so an Area of 25000 square metres gives 2.5 hectares.
   /// </summary>
   public double Hectares => Area / 10000d;
   /// <summary>
   /// The rounding rule lives in SglMath.RoundHectares and is applied again on every access.
   /// </summary>
   public double RoundedHectares => SglMath.RoundHectares(Hectares);
}
