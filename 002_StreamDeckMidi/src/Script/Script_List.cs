namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Names of the variables a list script reads and writes; scripts must use exactly these
    /// strings.
    /// </summary>
    public class Script_List
    {
        public const string ListVariable = "l_torrenia_list";
        public const string OptionsVariable = "l_torrenia_listoptions";
        public const string SelectedInternalNameVariable = "l_torrenia_selectedindex";
        public const string SelectedNameVariable = "l_torrenia_selectedname";
    }
}
