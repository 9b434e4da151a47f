/// <summary>
/// Signed 16.16 fixed point: fi holds the value times 65536, so 1.5 is stored as 98304.
/// </summary>
public struct FixedInt
{
	public const int c_shiftedBits = 16;

	private static float Onef;
	public static FixedInt One;
	public static FixedInt Zero;
	public static FixedInt Point5;

	public int fi; // the actual storage

	private FixedInt(int _fi)
	{
		fi = _fi;
	}

	static FixedInt()
	{
		One = new FixedInt(1 << c_shiftedBits);
		Zero = new FixedInt(0);
		Point5 = new FixedInt(1 << c_shiftedBits >> 1);
		Onef = (float)One.fi;
	}


	public static float ToFloat(int fi)
	{
		return ((float)fi) / Onef;
	}

	public float ToFloat()
	{
		return ((float)fi) / Onef;
	}


	//creates a FixedInt from a normal Int
	public static FixedInt FromInt(int i)
	{
		return new FixedInt(i << c_shiftedBits);
	}

	public static FixedInt FromParts(int whole, int thousandths)
	{
		int wholeFi = whole << c_shiftedBits;
		// Thousandths are scaled before dividing to keep precision: 500 gives 32768000 / 1000 =
		// 32768, which is 0.5.
		int thousandthsFi = (thousandths << c_shiftedBits) / 1000;
		
		FixedInt result = new FixedInt();
		result.fi = wholeFi + thousandthsFi;
		return result;
	}

	public static FixedInt FromThousandths(int thousandths)
	{
		int thousandthsFi = (thousandths << c_shiftedBits) / 1000;

		FixedInt result = new FixedInt();
		result.fi = thousandthsFi;
		return result;
	}

	public static int ToInt(int fi)
	{
		return fi >> c_shiftedBits;
	}

	public int ToInt()
	{
		return fi >> c_shiftedBits;
	}

	/// <summary>
	/// The product is widened to long so two 16.16 values can multiply before shifting back; 2.0 *
	/// 3.0 is 131072 * 196608 &gt;&gt; 16 = 393216.
	/// </summary>
	public static int Mul(int xf, int yf)
	{
		long uResult = ((long)xf * yf) >> c_shiftedBits;

		return (int)uResult;
	}

	public static FixedInt Mul(FixedInt x, FixedInt y)
	{
		long uResult = ((long)x.fi * y.fi) >> c_shiftedBits;
		return new FixedInt((int)uResult);
	}

	public void Mul(FixedInt y)
	{
		fi = (int)((long)fi * y.fi >> c_shiftedBits);
	}

	public void Mul(int yf)
	{
		fi = (int)((long)fi * yf >> c_shiftedBits);
	}

	/// <summary>
	/// A zero divisor returns 0 here, while the FixedInt overloads divide directly.
	/// </summary>
	public static int Div(int x, int y)
	{
		if(y == 0)
		{
			return 0;
		}
		else
		{
			// Shifting the dividend up first keeps the quotient in 16.16: 1.0 / 2.0 gives 65536 <<
			// 16 / 131072 = 32768.
			long uResult = ((long)x << c_shiftedBits) / y;
			return (int)uResult;
		}
	}

	public static FixedInt Div(FixedInt x, FixedInt y)
	{
		long uResult = ((long)x.fi << c_shiftedBits) / y.fi;
		return new FixedInt((int)uResult);
	}

	public void Div(FixedInt y)
	{
		long uResult = ((long)fi << c_shiftedBits) / y.fi;
		fi = (int)uResult;
	}

	public static int Sqrt(FixedInt inValue)
	{
		return Sqrt(inValue.fi);
	}

    /// <summary>
    /// Every character other than '-' or '.' counts as a digit; a '-' anywhere makes the result
    /// negative. "2.5" gives 25 &lt;&lt; 16 / 10 = 163840.
    /// </summary>
    public static FixedInt Parse(string s)
    {
        long val = 0;
        int base_ = 0;
        int sign = 1;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '-')
            {
                sign = -1;
            }
            else if (s[i] == '.')
            {
                base_ = 1;
            }
            else
            {
                // base_ stays 0 until a '.' is seen, so only digits after the point multiply it.
                base_ *= 10;
                val *= 10;
                val += (s[i] - 48);
            }
        }
        if (base_ == 0) base_ = 1;
        val = val << c_shiftedBits;
        val /= base_;
        val *= sign;
        FixedInt result = new FixedInt();
        result.fi = (int)val;
        return result;
    }

	/// <summary>
	/// Bit-by-bit square root in two rounds: the integer part first, then 16 more result bits for
	/// the fraction. Input is treated as unsigned.
	/// </summary>
	public static int Sqrt( int inValue)
	{
		// because the operations being performed in each of these phases is identical, we can then
		// iterate through each of the different rounds of reduction by changing a few variables.
		const uint radixHigh = 0x40000000;
		const uint radixLow =   0x40000;
		
		// our value to be sqrt'd and our output value
		uint value, output = 0;
		// our checked bit position
		uint checkedBit;
		
		// copy the inValue
		value = (uint)inValue;
	
		// determine the max checkedBit
		if((value & 0xFFF00000) != 0)
			checkedBit = radixHigh; // encompasses high 12 bits
		else
			checkedBit = radixLow;  // encompasses low 20 bits
		
		// for each round (2), loop until our checked significance radix is greater than our value
		while(checkedBit > value) checkedBit >>= 2;
		for(int i = 0; i < 2; ++i)
		{
			// for each sigfig in our subdivided checkedbit
			while(checkedBit != 0)
			{
				if(value >= output + checkedBit)
				{
					value -= output + checkedBit; // shave the excess
					output = (output>>1) + checkedBit;
				}
				else
				{
					output >>= 1;
				}
				
				// shift the check value by another two sigfigs
				checkedBit >>= 2;
			}
			
			// after the first round, shift the remainder and output up to continue on the fractional bits
			if(i == 0)
			{
				// Large remainders are shifted with a half-step offset so the 16-bit shift does
				// not overflow the uint.
				if(value > 0xFFFF)
				{
					value -= output;
					value = (value<<16) - 0x8000;
					output = (output<<16) + 0x8000;
				}
				else
				{
					value <<= 16;
					output <<= 16;
				}
				
				checkedBit = 0x4000;
			}
		}
	
		// Rounds the last bit up when the remainder exceeds the result.
		if(value > output)
			output++;
	
		return (int)output;
	}


	/// <summary>
	/// Clamps only from above; values below maxWhole are left unchanged.
	/// </summary>
	public void Cap(int maxWhole)
	{
		if ((this.fi > (maxWhole << c_shiftedBits)))
		{
			this.fi = maxWhole << c_shiftedBits;
		}
	}
	
	public static FixedInt operator +(FixedInt x, FixedInt y)
	{
		return new FixedInt(x.fi + y.fi);
	}

	public static FixedInt operator +(FixedInt x, int i)
	{
		FixedInt result = FixedInt.FromInt(i);
		result.fi = x.fi + result.fi;
		return result;
	}
	
	public static FixedInt operator -(FixedInt x, FixedInt y)
	{
		return new FixedInt(x.fi - y.fi);
	}

	public static FixedInt operator -(FixedInt x, int i)
	{
		FixedInt result = FixedInt.FromInt(i);
		result.fi = x.fi - result.fi;
		return result;
	}
	
	public static FixedInt operator *(FixedInt x, FixedInt y)
	{
		return Mul(x, y);
	}
	
	public static FixedInt operator *(FixedInt x, int i)
	{
		return new FixedInt(x.fi * i);
	}

	public static FixedInt operator /(FixedInt x, FixedInt y)
	{
		return Div(x, y);	
	}
	
	public static FixedInt operator /(FixedInt x, int i)
	{
		return new FixedInt(x.fi / i);
	}
}
