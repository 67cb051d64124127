namespace LanraVia.Core;

/// <summary>Which edition of LanraVia is needed to use a paid feature.</summary>
public enum Edition
{
    /// <summary>The free edition — everyday money tracking.</summary>
    Base,

    /// <summary>Pro — connected, organized features.</summary>
    Pro,

    /// <summary>Advanced — planning and insight features.</summary>
    Advanced
}
