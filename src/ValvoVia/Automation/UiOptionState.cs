/*
 * Holds one option's value, visible text and selection flag.
 */
namespace ValvoVia.Automation;

public sealed record UiOptionState(string Value, string Text, bool Selected);
