/*
 * Four outcomes of an update step; Nothing is the default value.
 */
namespace Work.Updating;

public enum UpdateStep { Nothing, Installed, Failed, Refused }
