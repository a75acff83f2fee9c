// How much the file reader/writer and other debug helpers log; ordered, so levels can be compared.
public enum ApexDebugLevel
{
	None,
	Full,
}
