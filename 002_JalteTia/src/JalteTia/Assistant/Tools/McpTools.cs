using System.Collections.Concurrent;
using System.Text.Json;
using Localization;
using JalteTia.Assistant.Engineering;

namespace JalteTia.Assistant.Tools;
