using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Lesnikowski.FTP.Client;
using Ionic.Zip;

namespace Impostor
{
    public partial class UpdateForm
    {

        private class FtpUploader
        {
            private Transmitter tx;
            private String zipFile;
            private UpdateForm parent;
            private String[] passwords = { "FTP_PASSWORD_1", "FTP_PASSWORD_2", "FTP_PASSWORD_3", "FTP_PASSWORD_4", "FTP_PASSWORD_5" };
            private MemoryStream memStream;
            private int totalBytesToTransfer;
            private int totalBytesTransferred;

            public FtpUploader(Transmitter tx, String zipFile, UpdateForm parent)
            {
                this.tx = tx;
                this.zipFile = zipFile;
                this.parent = parent;
            }

            public void FtpUpdateFromZipFile()
            {
                using (Ftp client = new Ftp())
                {
                    try
                    {
                        parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                            new Object[] { "Establishing connection with device..." });

                        client.Connect(Utilities.ArrayToSeparatedString(tx.IpAddress, '.'));
                    }
                    catch (Exception ex)
                    {
                        parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                            new Object[] { "Update failed." });
                        MessageBox.Show("Could not connect to device. Check your IP settings");
                        return;
                    }

                    client.Reader.ReadLine();

                    bool correctCredentials = false;
                    foreach (String pass in passwords)
                    {
                        if (client.SendCommand("USER novaupdater", false).Code == 220)
                            client.Reader.ReadLine();
                        if (client.SendCommand("PASS " + pass, false).Code == 230)
                        {
                            correctCredentials = true;
                            break;
                        }
                    }

                    if (!correctCredentials)
                    {
                        client.SendCommand("USER novatrx", false);
                        if (client.SendCommand("PASS FTP_FALLBACK_PASSWORD", false).Code == 230)
                        {
                            correctCredentials = true;
                        }
                    }
                    if (!correctCredentials)
                    {
                        parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                            new Object[] { "Update failed." });
                        MessageBox.Show("Could not connect to device. Check your IP settings");
                        return;
                    }

                    client.SendCommand("RFMT", false);

                    client.Mode = FtpMode.Passive;

                    client.Progress += new EventHandler<ProgressEventArgs>(client_Progress);

                    using (ZipFile file = ZipFile.Read(zipFile))
                    {
                        String distributor = BitConverter.ToString(
                            Utilities.ReverseArray(BitConverter.GetBytes(UpdateForm.distributor))).Replace("-", "");
                        String model = BitConverter.ToString(tx.ProductId).Replace("-", "");
                        String password = distributor + model;
                        file.Password = password;
                        foreach (ZipEntry entry in file)
                        {
                            if (entry.FileName.EndsWith(".dli"))
                            {
                                totalBytesToTransfer += (int)entry.UncompressedSize;
                            }
                        }
                        foreach (ZipEntry entry in file)
                        {
                            if (entry.FileName.EndsWith(".dli"))
                            {
                                try
                                {
                                    memStream = new MemoryStream();
                                    entry.Extract(memStream);
                                    FtpUploadFile(entry.FileName, tx, client);
                                    totalBytesTransferred += (int)memStream.Length;
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);

                                    parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                                        new Object[] { "Searching for devices..." });

                                    return;
                                }
                            }
                        }
                    }
                    // Update status bar
                    parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { 0, 0 });
                    parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel),
                        new Object[] { "Flashing device..." });

                    client.SendCommand("RBOT", false);
                    tx.TimeAtLastReboot = Utilities.GetCurrentUnixTime();

                    try
                    {
                        client.Close();
                    }
                    catch (Exception e) { }

                    // Wait until TimeAtLastReboot is cleared, which signals that the transmitter has rebooted after the update.
                    while (tx.TimeAtLastReboot != 0)
                    {
                        Thread.Sleep(100);
                    }

                    // Remove the transmitter from the list.
                    parent.Invoke(new RemoveTransmitterDelegate(parent.RemoveTransmitter), new Object[] { tx });

                    // Update status bar
                    parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { -1, -1 });
                    parent.Invoke(new UpdateStatusLabelDelegate(parent.UpdateStatusLabel), new Object[] { "Update complete." });
                }
            }

            void client_Progress(object sender, ProgressEventArgs e)
            {
                parent.Invoke(new UpdateStatusDelegate(parent.UpdateStatus), new Object[] { totalBytesToTransfer, (int)e.TotalBytesTransferred + totalBytesTransferred });
            }

            private void FtpUploadFile(String fileName, Transmitter tx, Ftp client)
            {
                byte[] dliFile = memStream.GetBuffer();
                dliFile = Utilities.SubArray(dliFile, 0, (int)memStream.Length);

                client.Upload(fileName, dliFile);
            }
        }
    }
}
