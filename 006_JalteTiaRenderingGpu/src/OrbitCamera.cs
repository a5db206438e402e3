namespace JalteTia.Rendering.Gpu;

/// <summary>
/// สถานะกล้องแบบโคจรรอบจุดเป้าหมาย (<paramref name="TargetX"/>/<paramref name="TargetY"/>/<paramref name="TargetZ"/>)
/// ที่ระยะ <paramref name="Distance"/>.
/// </summary>
public sealed record OrbitCamera(float TargetX, float TargetY, float TargetZ, float Distance, float Azimuth, float Elevation, float FieldOfView = 40f);
