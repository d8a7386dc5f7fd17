
/*
 * Subclass of oscsendAction that adds no members, so it behaves exactly like its base.
 */
namespace StreamDeck_Midi.Script.ActionsV2
{
    class oscAction : oscsendAction
    {
        public oscAction() : base()
        {
        }
    }
}
