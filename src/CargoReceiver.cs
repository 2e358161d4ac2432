/// <summary>
/// Default method refuses every cargo hand-off, returning false for any id.
/// </summary>
public interface CargoReceiver
{
	public bool AttemptGive(int pid)
	{
		return false;
	}
}
