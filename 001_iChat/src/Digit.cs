namespace iChat
{
	/// <summary>
	/// App lock keypad key; a digit key's value is its digit, so a code is stored as bytes.
	/// </summary>
	public enum Digit : byte
	{
		D0 = 0,
		D1 = 1,
		D2 = 2,
		D3 = 3,
		D4 = 4,
		D5 = 5,
		D6 = 6,
		D7 = 7,
		D8 = 8,
		D9 = 9,
		Reset = 10,
		Back = 11
	}
}
