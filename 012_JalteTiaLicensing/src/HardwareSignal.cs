using System.Collections.Frozen;
using System.Security.Cryptography;

namespace JalteTia.Licensing;

/// <summary>Um sinal de hardware da máquina: o tipo e o valor lido.</summary>
public sealed record HardwareSignal(string Kind, string Value);
