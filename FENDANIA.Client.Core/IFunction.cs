using System;
using System.Data;

namespace FENDANIA.Client.Core
{
    /// <summary>
    /// Описывает методы функции.
    /// </summary>
    public interface IFunction : IDisposable
	{        
        /// <summary>
        /// Возвращает имя функции.
        /// </summary>
        string Name { get; }
		
		/// <summary>
		/// Получает или устанавливает параметры функции.
		/// </summary>
		ParamList Data { get; set; }

        /// <summary>
        /// Получает или устанавливает инициализирующую функцию.
        /// </summary>
        IFunction InitFunction { get; set; }

        /// <summary>
		/// Получает или устанавливает выполняемое задание.
		/// </summary>
        TaskProcessing Task { get; set; }

        /// <summary>
        /// Получает или устанавливает результат выполнения функции.
        /// </summary>
        FunctionResult FunctionResult { get; set; }
        

        /// <summary>
        /// Получает первую строку данных основного набора данных результата выполнения функции.
        /// </summary>
        DataRow MainDataRow { get; }

        /// <summary>
        /// Возвращает или устанавливает штрих-код, использованный для сканирования.
        /// </summary>
        string BarCode { get; set; }

        /// <summary>
        /// Разрешает или запрещает работу с формой.
        /// </summary>
        bool GUIEnabled { get; set; }
        
		/// <summary>
		/// Инициализация функции.
		/// </summary>
		/// <param name="mode">Режим инициализации.</param>
		/// <returns>Возвращает в случае успешной инициализации 
		/// значение true в противном случае возвращает false.</returns>		
		bool LoadData(LoadDataMode mode);

        /// <summary>
        /// Выводит сообщение на событии FunctionMessage.
        /// </summary>
        /// <param name="message">Сообщение</param>
        void ShowMessage(string message);

        /// <summary>
        /// Выводит сообщение на событии FunctionConfirmation.
        /// </summary>
        /// <param name="message">Сообщение</param>
        bool ShowConfirmation(string message);
		
		/// <summary>
		/// Выполнение функции.
		/// </summary>
		FunctionResult Execute();
	}
}
