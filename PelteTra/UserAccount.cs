/*
 * Holds a trading account record and a short key cut from its portfolio code.
 */
namespace PelteTra
{
	using System;
	using System.Collections.Generic;

	public class UserAccount
	{
		#region Public Members
		public string no { get; set; }
		public string name { get; set; }
		public string portfolio { get; set; }
		public string exchange { get; set; }
		public string edpId { get; set; }
    /// <summary>
    /// The last five characters of portfolio; a shorter string throws ArgumentOutOfRangeException,
    /// and null throws NullReferenceException.
    /// </summary>
    public string key
    {
      get
      {
        return portfolio.Substring(portfolio.Length - 5, 5);
      }
    }

    #endregion

    #region Static Members
    public static string GetKey(string keyPortfolio) {
      return keyPortfolio.Substring(keyPortfolio.Length - 5, 5);
		}
    public struct UAC : IComparer<UserAccount> {
			public int Compare(UserAccount x, UserAccount y) {
				return x.portfolio.CompareTo(y.portfolio);
			}
		}
    /// <summary>
    /// Orders accounts by portfolio using culture-sensitive string comparison.
    /// </summary>
    public static IComparer < UserAccount > Comparer = new UAC();
	  #endregion
  }
}
