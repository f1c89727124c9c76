using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace dorlenex.Services
{
	/// <summary>
	/// Захват сообщений из всех чатов в один общий лог-файл.
	///
	/// Лог-файлы лежат в папке AppPaths.Logs. Каждый запуск
	/// Start() создаёт новый файл с временной меткой.
	///
	/// Разбиение на файлы: если текущий файл переваливает за MaxLogBytes (2 МБ) — в нём
	/// оставляется пометка и создаётся новый. Это защищает от раздувания файлов
	/// на длинных стримах.
	///
	/// Потокобезопасность: Append, Start, Stop и Delete защищены общим lock.
	/// </summary>
	public class ChatLogService
	{
		private static readonly object _lock = new object();

		// Дедупликация: одно и то же сообщение может прийти дважды.
		// Храним хеши последних N messageId, чтобы не писать дубли.
		private const int DedupWindow = 50;
		private static readonly Queue<string> _recentIds = new Queue<string>();
		private static readonly HashSet<string> _recentIdSet = new HashSet<string>(StringComparer.Ordinal);

		// Генератор случайных хешей при отсутствии messageId.
		private static readonly Random _rnd = new Random();

		// Разбиение на файлы: лимит 2 МБ.
		private const long MaxLogBytes = 2 * 1024 * 1024;
		private static bool _enabled = false;
		private static string _currentPath = null;
		private static long _currentBytes = 0;

		// Лимит текста, отдаваемого ReadForAnalysis: 3 МБ.
		private const int MaxAnalysisBytes = 3 * 1024 * 1024;

		/// <summary>Сейчас делаем лог или нет.</summary>
		public static bool IsEnabled { get { lock (_lock) return _enabled; } }

		/// <summary>
		/// Запускает запись: создаёт новый лог-файл и включает захват.
		/// Идемпотентен — повторный вызов при уже включённом логе ничего не делает.
		/// </summary>
		public static bool Start()
		{
			lock (_lock)
			{
				if (_enabled) return true;
				try
				{
					string fileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";
					_currentPath = Path.Combine(AppPaths.Logs, fileName);
					string header = "=== Лог начат " + Now() + " ===" + Environment.NewLine;
					File.AppendAllText(_currentPath, header, Encoding.UTF8);
					_currentBytes = Encoding.UTF8.GetByteCount(header);
					// Сбрасываем дедуп — новый лог-файл, предыдущая история дедупликации неактуальна.
					_recentIds.Clear(); _recentIdSet.Clear();
					_enabled = true;
					LogService.Write("Chat log collection started: " + fileName);
					return true;
				}
				catch (Exception ex)
				{
					LogService.Write("ChatLogService.Start error: " + ex.Message);
					_enabled = false; _currentPath = null;
					return false;
				}
			}
		}

		/// <summary>
		/// Останавливает запись: дописывает пометку об остановке и выключает захват.
		/// Идемпотентен.
		/// </summary>
		public static void Stop()
		{
			lock (_lock)
			{
				if (!_enabled) return;
				try
				{
					if (!string.IsNullOrEmpty(_currentPath))
						File.AppendAllText(_currentPath, "=== Лог остановлен " + Now() + " ===" + Environment.NewLine, Encoding.UTF8);
				}
				catch (Exception ex)
				{
					LogService.Write("ChatLogService.Stop error: " + ex.Message);
				}
				finally
				{
					_enabled = false;
					_currentPath = null;
					_recentIds.Clear(); _recentIdSet.Clear();
					LogService.Write("Chat log collection stopped.");
				}
			}
		}

		/// <summary>
		/// Одна точка приёма со всех сторон. Форматирует в единую строку и дописывает в лог.
		///
		/// Формат строки:
		/// [yyyy-MM-dd HH:mm:ss] [service] [hash] [user:id] username: text
		/// (hash — 8 hex-символов от MD5 messageId или случайный, если messageId пуст)
		///
		/// Дедупликация: если messageId уже был записан — тихо выходим (без записи).
		/// Все поля очищаются от переносов (заменяются на пробел).
		/// </summary>
		public static void Append(string service, string messageId, string userId,
			string username, string text)
		{
			lock (_lock)
			{
				if (!_enabled || string.IsNullOrEmpty(_currentPath)) return;
				try
				{
					string hash = Hash8(messageId);

					// Дедупликация по messageId: одно событие может долетать дважды.
					if (!string.IsNullOrEmpty(messageId))
					{
						if (_recentIdSet.Contains(hash)) return;
						_recentIdSet.Add(hash);
						_recentIds.Enqueue(hash);
						if (_recentIds.Count > DedupWindow)
						{
							string old = _recentIds.Dequeue();
							_recentIdSet.Remove(old);
						}
					}

					string line =
						"[" + Now() + "] " +
						"[" + Sanitize(service) + "] " +
						"[" + hash + "] " +
						"[user:" + Sanitize(userId) + "] " +
						Sanitize(username) + ": " +
						Sanitize(text) + Environment.NewLine;

					int lineBytes = Encoding.UTF8.GetByteCount(line);

					// Ротация: файл переполнен — переходим на новый.
					if (_currentBytes + lineBytes > MaxLogBytes)
					{
						RollUnlocked(); // уже под lock, не лочимся повторно
					}

					File.AppendAllText(_currentPath, line, Encoding.UTF8);
					_currentBytes += lineBytes;
				}
				catch (Exception ex)
				{
					LogService.Write("ChatLogService.Append error: " + ex.Message);
					StopUnlocked(); // не получилось — выключаем, чтобы не спамить в лог каждым сообщением
				}
			}
		}

		/// <summary>
		/// Список лог-файлов (не более 128). Сортировка от новых к старым (по LastWriteTime).
		/// </summary>
		public static List<LogFileInfo> List()
		{
			var result = new List<LogFileInfo>();
			try
			{
				var dir = new DirectoryInfo(AppPaths.Logs);
				var files = dir.GetFiles("*.log")
					.OrderByDescending(f => f.LastWriteTime)
					.Take(128)
					.ToArray();
				foreach (var f in files)
					result.Add(new LogFileInfo
					{
						Name = f.Name,
						Size = f.Length,
						Modified = f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")
					});
			}
			catch (Exception ex)
			{
				LogService.Write("ChatLogService.List error: " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Открывает указанный лог-файл в Блокноте. Защита от path traversal:
		/// имя должно быть чистым файлом без разделителей путей и с расширением .log.
		/// </summary>
		public static bool OpenInNotepad(string name)
		{
			string path;
			if (!TryResolveLogPath(name, out path)) return false;
			if (!File.Exists(path)) return false;
			try
			{
				// Приоритет Блокноту явно (через notepad.exe).
				Process.Start("notepad.exe", path);
				return true;
			}
			catch (Exception ex)
			{
				LogService.Write("ChatLogService.OpenInNotepad notepad failed: " + ex.Message);
			}
			try
			{
				// Фоллбэк: открыть через ассоциацию системы.
				Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
				return true;
			}
			catch (Exception ex)
			{
				LogService.Write("ChatLogService.OpenInNotepad fallback failed: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Удаляет указанный лог-файл. Если это текущий писаемый лог — сначала
		/// выключает запись.
		/// </summary>
		public static bool Delete(string name)
		{
			lock (_lock)
			{
				try
				{
					string path;
					if (!TryResolveLogPath(name, out path)) return false;
					if (!File.Exists(path)) return false;

					// Если удаляем текущий лог — сначала выключаем запись.
					if (!string.IsNullOrEmpty(_currentPath) &&
						string.Equals(Path.GetFullPath(_currentPath), path, StringComparison.OrdinalIgnoreCase))
					{
						StopUnlocked();
					}

					File.Delete(path);
					LogService.Write("Chat log deleted: " + name);
					return true;
				}
				catch (Exception ex)
				{
					LogService.Write("ChatLogService.Delete error: " + ex.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// Отдаёт содержимое лога. Размер ограничен MaxAnalysisBytes: если файл больше —
		/// хвост текста отрезается, пока не влезет в лимит. Возвращает UTF-8 текст или null при ошибке.
		/// </summary>
		public static string ReadForAnalysis(string name)
		{
			try
			{
				// Если имя не задано — берём самый свежий лог (первый по времени модификации).
				if (string.IsNullOrEmpty(name))
				{
					var latest = List().FirstOrDefault();
					name = latest != null ? latest.Name : null;
				}
				if (string.IsNullOrEmpty(name)) return null;

				string path;
				if (!TryResolveLogPath(name, out path)) return null;
				if (!File.Exists(path)) return null;

				// Читаем файл как текст, при превышении лимита отрезаем конец.
				string text = File.ReadAllText(path, Encoding.UTF8);
				while (!string.IsNullOrEmpty(text) && Encoding.UTF8.GetByteCount(text) > MaxAnalysisBytes)
				{
					// Отрезаем ~1/16 части за раз, пока не влезем в лимит.
					int cut = Math.Max(1, text.Length / 16);
					text = text.Substring(0, text.Length - cut);
				}
				return text;
			}
			catch (Exception ex)
			{
				LogService.Write("ChatLogService.ReadForAnalysis error: " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Открывает папку с логами в проводнике.
		/// </summary>
		public static bool OpenFolder()
		{
			try
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = AppPaths.Logs,
					UseShellExecute = true
				});
				return true;
			}
			catch (Exception ex)
			{
				LogService.Write("ChatLogService.OpenFolder error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Запись информации о лог-файле.
		/// </summary>
		public class LogFileInfo
		{
			public string Name { get; set; }
			public long Size { get; set; } // байт
			public string Modified { get; set; } // yyyy-MM-dd HH:mm:ss
		}
		/// <summary>
		/// Проверяет, что имя файла лога — чистое (без ../).
		/// Паттерн: только базовое имя + расширение .log.
		/// Блокирует path traversal: name содержит / \ ..
		/// </summary>
		private static bool TryResolveLogPath(string name, out string fullPath)
		{
			fullPath = null;
			if (string.IsNullOrEmpty(name)) return false;
			if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.Contains("..")) return false;
			if (!name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return false;

			string baseDir = Path.GetFullPath(AppPaths.Logs);
			string candidate = Path.GetFullPath(Path.Combine(baseDir, name));
			// Финальная проверка: вычисленный путь обязан лежать в папке логов.
			if (!candidate.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
			fullPath = candidate;
			return true;
		}

		// ---- Внутренние (вызываются уже под lock) ----

		private static void RollUnlocked()
		{
			// В текущем файле оставляем пометку о продолжении и переходим на новый.
			File.AppendAllText(_currentPath,
				"=== Лог продолжен в новом файле " + Now() + " ===" + Environment.NewLine,
				Encoding.UTF8);

			string fileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";
			_currentPath = Path.Combine(AppPaths.Logs, fileName);
			string header = "=== Лог продолжен " + Now() + " ===" + Environment.NewLine;
			File.AppendAllText(_currentPath, header, Encoding.UTF8);
			_currentBytes = Encoding.UTF8.GetByteCount(header);
			LogService.Write("Chat log rolled over to: " + fileName);
		}

		private static void StopUnlocked()
		{
			_enabled = false;
			_currentPath = null;
			_recentIds.Clear(); _recentIdSet.Clear();
			LogService.Write("Chat log collection stopped (write failure).");
		}

		// 8 hex-символов из первых 4 байт MD5 от messageId. Детерминированно по messageId.
		// Для пустого messageId возвращается случайный хеш (такие сообщения не дедуплицируются).
		private static string Hash8(string messageId)
		{
			if (string.IsNullOrEmpty(messageId))
				return _rnd.Next().ToString("x8");
			unchecked
			{
				using (var md5 = MD5.Create())
				{
					byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes(messageId));
					var sb = new StringBuilder(8);
					for (int i = 0; i < 4; i++) sb.Append(h[i].ToString("x2"));
					return sb.ToString();
				}
			}
		}

		private static string Now()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		// Убирает переносы из строки, чтобы не ломать формат лога.
		private static string Sanitize(string value)
		{
			if (string.IsNullOrEmpty(value)) return "";
			return value.Replace("\r", " ").Replace("\n", " ");
		}
	}
}
