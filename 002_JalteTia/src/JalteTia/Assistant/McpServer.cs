using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using AreaTracing;
using Localization;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant;
