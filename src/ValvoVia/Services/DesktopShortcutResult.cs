/*
 * Outcomes of placing a desktop shortcut: created, already present, or present with another
 * target.
 */
namespace ValvoVia.Services;

public enum DesktopShortcutResult
{
    Created,
    AlreadyExists,
    DifferentTarget,
}
