using System;

namespace ixtaNex.Collectors
{
	public class Crypt
	{
		private int[] key;
		private int keyIdx;
		private string resetValue = "Kim Jordan";

		public Crypt()
		{
			resetKey();
		}

		public void resetKey()
		{
			keyIdx = 0;
			key = new int[resetValue.Length];
			char[] buf = resetValue.ToCharArray();
			for (int i = 0; i < resetValue.Length; i++)
				key[i] = buf[i];
		}

		/// <summary>
		/// Each character passes through rotor, which advances the key state. Call resetKey before
		/// encrypt and before the matching decrypt so both start from the same state.
		/// </summary>
		public string encrypt(string plainText)
		{
			char[] buf = plainText.ToCharArray();
			for(int i=0; i<plainText.Length; i++)
				buf[i] = rotor(buf[i]);
			return (encode(new String(buf)));
		}


		/// <summary>
		/// Decoding runs first, then the same rotor pass as encrypt. This reverses encrypt only
		/// when the key state matches the one encrypt started from.
		/// </summary>
		public string decrypt(string codedText)
		{
			string text = decode(codedText);
			char[] buf = text.ToCharArray();
			for(int i=0; i<text.Length; i++)
				buf[i] = rotor(buf[i]);
			return (new String(buf));
		}

		private char rotor(int ch)
		{
			// The key index and key[0] both feed the XOR, so the same character gives different
			// output at each position.
			ch ^= key[keyIdx] ^ key[0]*keyIdx;
      int last = keyIdx;
			if(++keyIdx >= key.Length)
				keyIdx = 0;
			// Each step adds the previous key entry into the next one, and zero is replaced with
			// 1.
			key[keyIdx] += key[last];
			if(key[keyIdx] == 0)
				key[keyIdx] = 1;
			// Only the low byte survives, so characters above 0xFF do not round-trip.
			return ((char)(ch&0xFF));
		}

		/*
		Let's encode into an alphabetic string.  The aim is to produce a
		string that will be displayable as such, selected as a whole, and not
		split by dots when it gets to the email filter.  Also, we don't want
		any escape characters in the string, in case an application somehow
		decides to convert them.
		*/

		public string encode(string s)
		{
			char[] buf = s.ToCharArray();
			string result = "";
      for (int i = 0; i < s.Length; i++)
      {
        result += encode1(buf[i]);
			}
			return (result);
		}

		private string encode1(int c)
		{
			// Splits the low byte into two nibbles, one output letter each. For example, 0x4B
			// gives nibbles 4 and 11, which become 0x45 and 0x4C.
			int c1 = (c>>4) & 0x0F;
			int c2 = c & 0x0F;
			c1 += 0x41;
			c2 += 0x41;
			if(c1 > 0x5A) c1 = c1 - 0x5A - 1 + 0x30;
			if(c2 > 0x5A) c2 = c2 - 0x5A - 1 + 0x30;
			string s0 = new String((char)c1, 1);
			string s1 = new String((char)c2, 1);
			return (s0+s1);
		}

		// Let's do the decoding

		public string decode(string codedString)
		{
			char[] buf = codedString.ToCharArray();
			string result = "";
			// Characters are read in pairs. A trailing odd character is ignored.
			for (int i=0; i<codedString.Length/2; i++)
			{
				int n1 = System.Convert.ToInt32(buf[i*2]);
				int n2 = System.Convert.ToInt32(buf[i*2+1]);
				result += decode(n1,n2);
			}
			return (result);
		}

		private string decode(int c1, int c2)
		{
			if (c1 >= 0x41)
				c1 -= 0x41;
			else
				c1 -= 139;
			if (c2 >= 0x41)
				c2 -= 0x41;
			else
				c2 = 0x2B;
			int c = (c1<<4) | c2;
			return new String((char)c, 1);
		}
	}
}
