/*
 * Immutable input record holding the target environment, organization unit, industry and two
 * boolean flags.
 */
namespace Ralrotix.Application.EInvoicing;

public sealed record DeviceSetupInput(
    ZatcaEnvironment Environment,
    string OrganizationUnit,
    string Industry,
    bool Standard,
    bool Simplified);
