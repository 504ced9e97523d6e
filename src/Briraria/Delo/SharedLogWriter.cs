using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Briraria.Delo
{
    /// <summary>
    /// Класс, обеспечивающий реентерабельное ведение текстового xml-журнала
    /// из различных процессов, нитей и задач операционной системы
    /// </summary>
    [Serializable]
    public class SharedLogWriter
    {
        #region Fields
        /// <summary>
        /// Максимальный размер текстового файла в байтах
        /// </summary>
        private const Int64 MAX_FILE_SIZE = 1000000;
        #endregion Fields

        const string TAG = "log";

        #region Constructors
        public SharedLogWriter()
        {
        }
        public SharedLogWriter(string logFileName)
        {
            LogFileName = logFileName;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Имя используемого файла журнала
        /// </summary>
        public string LogFileName { get; set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Записать элемент в журнал
        /// </summary>
        /// <param name="dict">Данные записи</param>
        public void WriteItem(Dictionary<string, object> dict)
        {
            this.CheckLogFileName();
            this.CreateDirectoryIfNotExist();

            //блокирование exclusive наружного lock файла в том случае, если он никем не заблокирован
            try
            {
                // This probe fails fast with a clear message if another process holds the lock
                // file. It is then reopened below and held for the whole write.
                using (File.Open(ExternalLockFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                {
                }
            }
            catch
            {
                throw new Exception("Ошибка при попытке заблокировать файл LOCK: " + ExternalLockFileName);
            }

            //блокирование exclusive наружного lock файла в том случае, если он никем не заблокирован
            using (FileStream flsLock = new FileStream(ExternalLockFileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
            {
                //блокирование exclusive файла журнала
                try
                {
                    // The size check and roll run under the lock file, so only one writer renames
                    // the full log.
                    if (this.CheckIsRollNecessary())
                        this.PerformRoll();

                    bool bLogIsEmpty = !System.IO.File.Exists(LogFileName) ||
                                        (System.IO.File.Exists(LogFileName) && new FileInfo(LogFileName).Length == 0);

                    using (FileStream fls = new FileStream(LogFileName,
                                    FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    {
                        using (StreamWriter w = new StreamWriter(fls))
                        {
                            if (bLogIsEmpty)
                                this.WriteLogStartTag(w);
                            else
                            {
                                // This steps back over the closing "</log>" line written by
                                // WriteLogEndTag: 2 for "</", 3 for the tag, 1 for ">" and 2 for
                                // CRLF, which is 8 bytes. The next item overwrites it and the end
                                // tag is written again. This assumes a CRLF newline.
                                w.BaseStream.Seek(-(2 + TAG.Length + 1 + 2), SeekOrigin.End);
                            }

                            this.WriteItem(dict, w);
                            this.WriteLogEndTag(w);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        String.Format("Ошибка прм записи в файл {0}: {1}",
                        LogFileName, ex.ToString()));
                }
            }
        }
        #endregion Methods

        #region Internal Methods
        /// <summary>
        /// Записать в файл начальный элемент
        /// </summary>
        /// <param name="w">объект, осуществляющий запись в файл</param>
        protected void WriteLogStartTag(StreamWriter w)
        {
            w.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
            w.WriteLine("<{0}>", TAG);
        }
        /// <summary>
        /// Записать в файл конечный элемент
        /// </summary>
        /// <param name="w">объект, осуществляющий запись в файл</param>
        protected void WriteLogEndTag(StreamWriter w)
        {
            w.WriteLine("</{0}>", TAG);
        }
        protected void WriteItem(Dictionary<string, object> dict, StreamWriter w)
        {
            // Keys are passed through XmlConvert.EncodeName so any string becomes a valid element
            // name. Null values are skipped.
            XElement xmlItem = new XElement("item",
                                 new XAttribute("ts", 
									 XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss")));

            foreach (string key in dict.Keys)
            {
                if (dict[key] != null)
                {
                    xmlItem.Add(
                       new XElement(
                          XmlConvert.EncodeName(key),
                          (dict[key] is DateTime
                              ? XmlConvert.ToString((DateTime)dict[key], "yyyy-MM-ddTHH:mm:ss") 
                              : dict[key].ToString())));
                }
            }

            w.WriteLine(xmlItem.ToString());
        }

        /// <summary>
        /// Имя файла блокировки
        /// </summary>
        protected string ExternalLockFileName
        {
            get { return this.LogFileName + ".lock"; }
        }
        protected void CheckLogFileName()
        {
            if (String.IsNullOrEmpty(this.LogFileName))
                throw new Exception("Не задано имя файла журнала");
        }

        /// <summary>
        /// Если еще нет такика каталога, в котором предполагается хранить файл,
        /// то создать этот каталог
        /// </summary>
        protected void CreateDirectoryIfNotExist()
        {
            string path = System.IO.Path.GetDirectoryName(LogFileName);
            if (!string.IsNullOrEmpty(path) && !System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Проверяет необходимость выполнения циклического переименования журнальных файлов.
        /// Причиной может быть либо, изначально, отсутствие журнального файла, либо
        /// превышение размера файла больше некоторого значения
        /// </summary>
        /// <returns>true - выполнять roll; false - не выполнять</returns>
        protected bool CheckIsRollNecessary()
        {
            // A missing file never triggers a roll. The limit is 1,000,000 bytes, checked before
            // the write, so a file can grow past it by one item.
            return File.Exists(LogFileName) &&
                   new FileInfo(LogFileName).Length > MAX_FILE_SIZE;
        }

        /// <summary>
        /// Циклическое переименования журнальных файлов.
        /// При этом вновь формируемый журнал всегда имеет оригинальное (и неизменное)
        /// имя файла, а заполненный журнал переименовывается таким образом, что в его имени указывается
        /// дата и время завершения его формирования.
        /// </summary>
        protected void PerformRoll()
        {
            DateTime dt = DateTime.Now;
            string sDateTime = dt.ToString("yyyyMMdd_HHmmss");
            string sName = string.Format("{0}_{1}{2}",
                    Path.GetFileNameWithoutExtension(LogFileName),
                    sDateTime,
                    Path.GetExtension(LogFileName));

            // The full log is renamed to name_yyyyMMdd_HHmmss.ext. If that name already exists
            // within the same second, the move is skipped and writing continues into the current
            // file.
            string rolledLogFileName = Path.Combine(Path.GetDirectoryName(LogFileName), sName);
            if (!File.Exists(rolledLogFileName))
                File.Move(LogFileName, rolledLogFileName);
        }
        #endregion Internal Methods
    }
}
