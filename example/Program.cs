using System;
using System.IO;
using System.Linq;

// Arguments: an FTP directory URL, user, password, a local file. Uploads the file into that
// directory, lists that directory, downloads the file back and prints whether the bytes match.
var directory = new Uri(args[0]);
var local = args[3];
var remote = new Uri(directory, Path.GetFileName(local));
var ftp = new AsyncFtp.AsyncFtp(args[1], args[2], 4096);
ftp.UploadFileProgessChanged += e => Console.WriteLine("uploaded " + e.Done + " of " + e.Total);
ftp.DownloadFileProgressChanged += e => Console.WriteLine("downloaded " + e.Done);
ftp.ListDirectory += e => e.Items.ForEach(item => Console.WriteLine("listed " + item));

ftp.Upload(remote, local);
ftp.List(directory);
byte[] file;
ftp.Download(remote, out file);
Console.WriteLine(file.SequenceEqual(File.ReadAllBytes(local)) ? "bytes match" : "bytes differ");
