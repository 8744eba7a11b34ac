/*
 * Declares a record pairing a ZatcaEnvironment value with a Name string, compared by value.
 */
using System.Windows;

using Ralrotix.Application.EInvoicing;

using Ralrotix.Desktop;

using Microsoft.Win32;

namespace Ralrotix.Desktop.ViewModels;

public sealed record EnvironmentOption(ZatcaEnvironment Value, string Name);
