using System.Collections.Generic;

namespace HardwareIdentity;

/// <summary>Carries endorsement key material and its certificates.</summary>
/// <param name="EndorsementKey">The endorsement key bytes.</param>
/// <param name="Certificates">The endorsement certificates.</param>
internal sealed record TpmEndorsement(byte[] EndorsementKey, IReadOnlyList<byte[]> Certificates);
