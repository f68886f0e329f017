// Stand-in for the game that the manifest's lanzar names: it shows that it was started and with
// which arguments, writes the same to juego-iniciado.txt in its working folder, then ends.
// Build: mcs -out:stubs/muestra/juego/Juego.exe stubs/Juego.cs
internal static class Juego
{
    private static void Main(string[] args)
    {
        string texto = "Juego iniciado con argumentos: " + string.Join(" ", args);
        System.Console.WriteLine(texto);
        System.IO.File.WriteAllText("juego-iniciado.txt", texto + "\n");
    }
}
