using System.Collections.Generic;

namespace PelteTra
{
	/// <summary>
	/// Типы клиентских заявок
	/// </summary>
	public enum OrderType : int
	{
		/// <summary>
		/// The explicit values fix Bid at 0 and Ask at 1, so reordering the members keeps the
		/// numbers.
		/// </summary>
		Bid = 0,    // Объявление о сделке лицом, желающим купить ЦБ
		Ask = 1		// Объявление о сделке лицом, желающим продать ЦБ
	};



	/// <summary>
	/// Each setter hands over one kind of portfolio data. SetOpenPos and SetClosePos carry the
	/// old-format position and collateral collections.
	/// </summary>
	public interface IPortfolioListener
	{
		/// <summary>
		/// Получение информации о сделках
		/// </summary>
		/// <param name="mytrade">Коллекция сделок</param>
		void SetMyTrades(IEnumerable<MyTrade> mytrade);
   
		/// <summary>
		/// Получение информации о заявках
		/// </summary>
		/// <param name="myorders">Коллекция заявок</param>
		void SetMyOrders(IEnumerable<MyOrder> myorders);
		
    /// <summary>
		/// Получение информации о лиц. счете
		/// </summary>
		/// <param name="portf">Структура МФР_МБ(партфель)</param>
		void SetMyPortfolio(Portfolio portf);
    
		/// <summary>
		/// Получение информации о позиции (old)
		/// </summary>
		/// <param name="openpos">Коллекция старых позиций</param>
		void SetOpenPos(IEnumerable<OpenPos> openpos);
    
    /// <summary>
		/// Получение информации о добавочном клиринговом обеспечении (old)
		/// </summary>
		/// <param name="closepos">Коллекция старых АКО</param>
		void SetClosePos(IEnumerable<ClosePos> closepos);
	}
}
