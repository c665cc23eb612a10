using System;

namespace PelteTra
{
	/// <summary>
	/// Описывает коды ошибок и содержит функции для работы с кодами ошибок
	/// </summary>
	public struct ConnectionStatus
	{
		/// <summary>
		/// Описывает варианты повторной попытки соедениения с сервером, в случае возникновении ошибки
		/// </summary>
		public enum CanConnect : int {
			/// <summary>
			/// SINGLE_TRY, SEVERAL_TRY and CONNECT_OR_DIE are the only results canConnect returns.
			/// </summary>
			SINGLE_TRY			= 0,
			SEVERAL_TRY			= 1,
			CONNECT_OR_DIE		= 2
		}

		/// <summary>
		/// Код ошибки
		/// </summary>
		public enum ErrorCode : int
		{
			/// <summary>
			/// Ошибка из-за разрыва соединения клиентом. 
			/// В этом случае осуществлять соединение повторно не требуется, оно уже инициализировано!
			/// </summary>
			USER_DISCONNECT			= -1049856,
			USERINACTIVE	= -1007,
			UNAVAILABLE				= -1006,
			DENIED					= -1005,
			SERVER_CLOSED_CONNECTION = -1004,
			FORBIDDEN				= -1003,
			UNAUTHORIZED			= -1002,
			BAD_SERVER_RESPONSE		= -1001,
			LOOKUP_FAILED			= -1000,
			RECURSION				= -5,
			NORESOURCES				= -4,
			WINSOCKERR				= -3,
			WIN32ERR				= -2,
			INTERNAL				= -1,
			OK						=  0
		};

		#region Public Members
		/// <summary>
		/// Текст ошибки
		/// </summary>
		public string errorText { get; set; }

		/// <summary>
		/// Код ошибки
		/// </summary>
		public ErrorCode errorCode { get; set; }

		/// <summary>
		/// Ошибка
		/// </summary>
		public int systemCode { get; set; }

		#endregion

		#region Static Methods
		/// <summary>
		/// Сопоставляет код ошибки её текстовой информации
		/// </summary>
		/// <returns>Текст ошибки</returns>
		public static string getErrorText(ErrorCode errCode) {

			// Every named code except OK and USER_DISCONNECT has a text here, so a new code needs
			// its own case.
			switch (errCode) {
				case ErrorCode.USERINACTIVE:	return "Пользователь заблокирован";
				case ErrorCode.UNAVAILABLE:		return "Сервер недоступен";
				case ErrorCode.DENIED:			return "Отказано";
				case ErrorCode.SERVER_CLOSED_CONNECTION: return "Соединение закрыто сервером";
				case ErrorCode.FORBIDDEN:		return "Запрещено";
				case ErrorCode.UNAUTHORIZED:	return "Неверное имя пользователя или пароль";
				case ErrorCode.BAD_SERVER_RESPONSE:	return "Неверный ответ сервера";
				case ErrorCode.LOOKUP_FAILED:		return "Сервер не найден";
				case ErrorCode.RECURSION:			return "Рекурсия";
				case ErrorCode.NORESOURCES:			return "Нет ресурсов";
				case ErrorCode.WINSOCKERR:			return "Сетевая ошибка";
				case ErrorCode.WIN32ERR:			return "Ошибка приложения";
				case ErrorCode.INTERNAL:			return "Внутренняя ошибка";
			}

			// OK, USER_DISCONNECT and any int outside the enum fall through to an empty string.
			return String.Empty;
		}

		/// <summary>
		/// Проверяет код ошибки на критичность
		/// В случае критичной ошибки, проверяет необходимость повторной попытки соедениения
		/// </summary>
		public static CanConnect canConnect(ErrorCode errCode) {
			// Only USERINACTIVE and UNAUTHORIZED give a single try, and only DENIED,
			// SERVER_CLOSED_CONNECTION and FORBIDDEN give several. Every other code, including OK,
			// USER_DISCONNECT and unknown values, yields CONNECT_OR_DIE.
			switch (errCode)
			{
				case ErrorCode.USERINACTIVE:
				case ErrorCode.UNAUTHORIZED:
					return CanConnect.SINGLE_TRY;

				case ErrorCode.DENIED:
				case ErrorCode.SERVER_CLOSED_CONNECTION:
				case ErrorCode.FORBIDDEN:
					return CanConnect.SEVERAL_TRY;
			  default:
        return CanConnect.CONNECT_OR_DIE;
			}
		}
		#endregion
	}
}
