/*
 * The languages the user interface can be shown in. Localizer picks its table from this value, and
 * the preferences keep the user's pinned choice by name.
 */
namespace DraleRio.Core;

/// <summary>A display language the Localizer has a table for.</summary>
public enum AppLanguage
{
    English,
    Romanian,
}
