/*
 * Defines four named actions, numbered zero to three.
 */
namespace Jaldatra.Desktop;

public enum DedicatedAction { Refresh, Claim, Recover, Revoke }
