/*
 * Immutable record holding one speed test's download, upload, latency and jitter.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Jaldatra.Desktop;

internal sealed record SpeedResult(double Download, double Upload, double Latency, double Jitter);
