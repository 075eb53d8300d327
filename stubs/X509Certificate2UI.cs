// Stand-in for the Windows certificate selection dialog (System.Security's X509Certificate2UI),
// which Mono does not implement: it lists the certificates on standard output and reads the
// number of the chosen one from standard input. An empty line, the end of input or a number
// out of range chooses none.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        /// <summary>
        /// Ignores selectionFlag; Windows returns several under MultiSelection.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (int i = 0; i < certificates.Count; i++)
            {
                Console.WriteLine("{0}: {1}", i + 1, certificates[i].Subject);
            }
            X509Certificate2Collection selected = new X509Certificate2Collection();
            int number;
            if (int.TryParse(Console.ReadLine(), out number) && number >= 1 && number <= certificates.Count)
            {
                selected.Add(certificates[number - 1]);
            }
            return selected;
        }
    }
}
