namespace LanraVia.Core;

/// <summary>Whether a managed profile represents a child or a second household.</summary>
public enum ProfileKind
{
    /// <summary>A child, or one other person, being managed under the main profile.</summary>
    Person,

    /// <summary>A second household, such as a parent's apartment.</summary>
    Household
}
