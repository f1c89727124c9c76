using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace dorlenex.Services
{
	/// <summary>
	/// Предоставляет список системных шрифтов приложению.
	/// </summary>
	public class FontService
	{
		/// <summary>
		/// Возвращает список всех доступных системных шрифтов.
		/// </summary>
		public static List<string> GetAvailableSystemFonts()
		{
			try
			{
				var fonts = new List<string>();

				// Получаем список установленных шрифтов системы
				using (var installedFonts = new InstalledFontCollection())
				{
					var fontFamilies = installedFonts.Families;
					foreach (var family in fontFamilies)
					{
						if (!string.IsNullOrWhiteSpace(family.Name))
						{
							fonts.Add(family.Name);
						}
					}
				}

				// Сортируем и удаляем дубликаты
				return fonts.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
			}
			catch (Exception ex)
			{
				LogService.Write("FontService GetAvailableSystemFonts error: " + ex.Message);
				return new List<string>();
			}
		}

		/// <summary>
		/// Отдаёт список системных шрифтов в ответ на HTTP-запрос.
		/// </summary>
		public static void GetFonts(HttpListenerContext context, Database db)
		{
			try
			{
				var fonts = GetAvailableSystemFonts();
				Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(fonts));
			}
			catch (Exception ex)
			{
				LogService.Write("FontService GetFonts error: " + ex.Message);
				Server.SendAPIResponse(context, 200, "[]"); // Возвращаем пустой массив при ошибке
			}
		}
	}
}
