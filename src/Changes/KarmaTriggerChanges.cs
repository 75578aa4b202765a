namespace BetterMithrix.Changes
{
	public class KarmaTriggerChanges
	{
		/// <summary>
		/// Nothing is changed here yet.
		/// </summary>
		public void Initialize()
		{
		}
	}
}
