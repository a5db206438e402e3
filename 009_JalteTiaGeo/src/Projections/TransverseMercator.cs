namespace JalteTia.Geo.Projections;

/// <summary>
/// The ellipsoidal Transverse Mercator projection (Krüger's series to the fourth order in the
/// third flattening, sub-millimetre inside a UTM zone). Angles are in radians; the central
/// meridian is given in degrees.
/// </summary>
public sealed class TransverseMercator
{
    private readonly double e, k0, falseEasting, falseNorthing, lon0, a;

    /// <summary>The scale factor on the central meridian.</summary>
    public double Scale => k0;
    private readonly double[] alpha, beta, delta;

    public TransverseMercator(Ellipsoid ellipsoid, double centralMeridian, double scale, double falseEasting, double falseNorthing)
    {
        this.k0 = scale;
        this.falseEasting = falseEasting;
        this.falseNorthing = falseNorthing;
        lon0 = centralMeridian * Math.PI / 180;
        e = ellipsoid.Eccentricity;
        double f = ellipsoid.Flattening, n = f / (2 - f), n2 = n * n, n3 = n2 * n, n4 = n3 * n;
        // Rectifying radius.
        a = ellipsoid.SemiMajorAxis / (1 + n) * (1 + n2 / 4 + n4 / 64);
        alpha = [n / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * n4 / 180,
                 13 * n2 / 48 - 3 * n3 / 5 + 557 * n4 / 1440,
                 61 * n3 / 240 - 103 * n4 / 140,
                 49561 * n4 / 161280];
        beta = [n / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n4 / 360,
                n2 / 48 + n3 / 15 - 437 * n4 / 1440,
                17 * n3 / 480 - 37 * n4 / 840,
                4397 * n4 / 161280];
        delta = [2 * n - 2 * n2 / 3 - 2 * n3 + 116 * n4 / 45,
                 7 * n2 / 3 - 8 * n3 / 5 - 227 * n4 / 45,
                 56 * n3 / 15 - 136 * n4 / 35,
                 4279 * n4 / 630];
    }

    /// <summary>The central meridian, in radians.</summary>
    public double CentralMeridian => lon0;

    public double FalseEasting => falseEasting;

    public double FalseNorthing => falseNorthing;

    /// <summary>Latitude and longitude (radians) to easting and northing.</summary>
    public (double x, double y) Forward(double lat, double lon)
    {
        var (xi1, eta1, _) = Conformal(lat, lon);
        double xi = xi1, eta = eta1;
        for (int j = 1; j <= 4; j++)
        {
            xi += alpha[j - 1] * Math.Sin(2 * j * xi1) * Math.Cosh(2 * j * eta1);
            eta += alpha[j - 1] * Math.Cos(2 * j * xi1) * Math.Sinh(2 * j * eta1);
        }
        return (falseEasting + k0 * a * eta, falseNorthing + k0 * a * xi);
    }

    /// <summary>Easting and northing to latitude and longitude (radians).</summary>
    public (double lat, double lon) Inverse(double x, double y)
    {
        double xi = (y - falseNorthing) / (k0 * a), eta = (x - falseEasting) / (k0 * a);
        double xi1 = xi, eta1 = eta;
        for (int j = 1; j <= 4; j++)
        {
            xi1 -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            eta1 -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        double chi = Math.Asin(Math.Sin(xi1) / Math.Cosh(eta1));
        double lat = chi;
        for (int j = 1; j <= 4; j++)
            lat += delta[j - 1] * Math.Sin(2 * j * chi);
        return (lat, lon0 + Math.Atan2(Math.Sinh(eta1), Math.Cos(xi1)));
    }

    /// <summary>The meridian convergence at a point (radians): the angle from grid north to true
    /// north, positive east of the central meridian.</summary>
    public double TrueNorthBearing(double lat, double lon)
    {
        var (xi1, eta1, t) = Conformal(lat, lon);
        double sigma = 1, tau = 0;
        for (int j = 1; j <= 4; j++)
        {
            sigma += 2 * j * alpha[j - 1] * Math.Cos(2 * j * xi1) * Math.Cosh(2 * j * eta1);
            tau += 2 * j * alpha[j - 1] * Math.Sin(2 * j * xi1) * Math.Sinh(2 * j * eta1);
        }
        double root = Math.Sqrt(1 + t * t), tanL = Math.Tan(lon - lon0);
        return Math.Atan2(tau * root + sigma * t * tanL, sigma * root - tau * t * tanL);
    }

    // Gauss-Schreiber coordinates of the conformal sphere, and tan of the conformal latitude.
    private (double Xi, double Eta, double T) Conformal(double lat, double lon)
    {
        double s = Math.Sin(lat);
        double t = Math.Sinh(Math.Atanh(s) - e * Math.Atanh(e * s));
        double dl = lon - lon0;
        return (Math.Atan2(t, Math.Cos(dl)), Math.Atanh(Math.Sin(dl) / Math.Sqrt(1 + t * t)), t);
    }
}
