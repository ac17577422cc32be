namespace TestCsi
{
    /// <summary>
    /// How to prompt for, and validate, one parameter of a command.
    /// </summary>
    public enum ParamKind
    {
        Zone,           // ZON1..N, or a group ZGP1..N
        Source,         // SRC1..N
        OnOff,          // ON / OFF
        OnOffToggle,    // ON / OFF / TOGGLE
        Int,            // whole number
        SignedInt,      // signed whole number (+/- allowed)
        Text,           // free text
        /// <summary>
        /// Choice is the only kind whose allowed values RunCommand lists in the prompt, numbered
        /// from 1.
        /// </summary>
        Choice          // one of a fixed list of values
    }
}
