namespace DMimeTypes
{
    public static class MimeTypes
    {
        /// <summary>
        /// Получение MIME-типа файла по его имени
        /// </summary>
        /// <param name="fileName">имя или путь файла</param>
        public static string GetType(string fileName)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(fileName);
        }
    }
}
