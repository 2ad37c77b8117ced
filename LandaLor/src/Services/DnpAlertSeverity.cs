/*
 * Severity states for printer alerts: Offline, Ok, Printing, Warning and Error.
 */
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using PEImage = System.Drawing.Image;

namespace LandaLor.Services;

public enum DnpAlertSeverity
{
    Offline,
    Ok,
    Printing,
    Warning,
    Error
}
