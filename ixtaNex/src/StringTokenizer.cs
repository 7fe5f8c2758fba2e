/*
 * Splits a string on the first character of the delimiter string, walking one index forward a
 * token at a time, so each token comes back once.
 */
using System;
using System.Collections;

namespace ixtaNex
{

public class StringTokenizer
	{
	private int _index;
    private String _string;
    private String _delim;

    public
    StringTokenizer(String s, String delim)
		{
		_string = s;
		_delim = delim;
		_index = 0;
		}
    public bool
    hasMoreTokens()
		{
		if (_index < _string.Length)
			return true;
		return false;
		}
    public int
    tokenCount()
		{
		// Counts by replaying from the start, then restores the saved index so a scan already in
		// progress carries on where it was.
		int saveIndex = _index;
		int n = 0;
		_index = 0;
		while (this.hasMoreTokens())
			{
			n++;
			this.nextToken();
			}
		_index = saveIndex;
		return n;
		}

    public String
    nextToken()
		{
		if (_index >= _string.Length)
			throw new ArgumentException("no more tokens");

		int saveIndex = _index;
		while (_index < _string.Length && _string[_index] != _delim[0])
			_index++;

		String token = _string.Substring(saveIndex, _index-saveIndex);
		// A run of delimiters is skipped as one: "a,,b" with "," gives "a" then "b", but a leading
		// delimiter gives an empty first token.
		while (_index < _string.Length && _string[_index] == _delim[0])
			_index++;

		return token;
		}
    public ArrayList
    getTokens()
		{
		ArrayList tokens = new ArrayList();
		while (this.hasMoreTokens())
			tokens.Add(this.nextToken());

		return tokens;
		}
	}
}
