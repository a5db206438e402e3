/*
 * Declares four coordinate kinds; Unknown is the zero default value.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace JalteTia.Core.Model;

public enum GeoCoordinateKind
{
	Unknown,
	LocalGrid,
	ProjectedGrid,
	Geographic,
}
