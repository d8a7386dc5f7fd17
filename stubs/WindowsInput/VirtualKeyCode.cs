// Stand-in for WindowsInput.Native.VirtualKeyCode: the named Windows virtual-key codes the plugin uses; other codes are cast from numbers.
namespace WindowsInput.Native
{
	public enum VirtualKeyCode : ushort
	{
		SHIFT = 0x10,
		CONTROL = 0x11,
		LMENU = 0xA4,
		RMENU = 0xA5,
	}
}
