/*
 * Holds one progress report: overall and per-file percentages, a status text and the current
 * filename.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace DraveVio;

internal sealed record PatchProgress(int Full, int File, string Status, string Filename);
