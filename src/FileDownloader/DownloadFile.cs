/*
 * Holds the details of one downloadable file: its id, naming convention, path, segment,
 * description, whether it has been downloaded, its total size and how many bytes have arrived.
 * Each setter returns early when the new value equals the stored one, so no other logic runs on
 * assignment.
 */
using System.IO.Compression;
using System.Data.SqlClient;

namespace FileDownloader
{
    public class DownloadFile
    {
        private string _Segment;
        public string Description
        {
            get { return _Description; }
            set
            {
                // String equality here compares text, so assigning equal text in a different
                // string instance still returns early.
                if (_Description == value) return;
                _Description = value;
            }
        }
        private string _Description;
        public string Segment
        {
            get { return _Segment; }
            set 
            {
                if (_Segment == value) return; 
                _Segment = value;
            }
        }

        private int _FileId;
        private string _Naming_Convention;
        private string _path;
        /// <summary>
        /// Downloaded is set on its own; no code here derives it from ByteDownload or FileSize.
        /// </summary>
        private bool _Downloaded;
        private long _FileSize;
        /// <summary>
        /// Both counts are long, so sizes above 2 GB fit, and the class does not check that
        /// ByteDownload stays at or below FileSize.
        /// </summary>
        private long _ByteDownload;

        public string Naming_Convention
        {
            get { return _Naming_Convention; }
            set 
            {
                if (_Naming_Convention == value) return; 
                _Naming_Convention = value;
            }
        }

        public string path
        {
            get { return _path; }
            set 
            {
                if (_path == value) return; 
                _path = value;
            }
        }

        public bool Downloaded
        {
            get { return _Downloaded; }
            set 
            {
                if (_Downloaded == value) return; 
                _Downloaded = value;
            }
        }
        
        public long FileSize
        {
            get { return _FileSize; }
            set 
            {
                if (_FileSize == value) return; 
                _FileSize = value;
            }
        }

        public long ByteDownload
        {
            get { return _ByteDownload; }
            set 
            {
                if (_ByteDownload == value) return; 
                _ByteDownload = value;
            }
        }

        public int FileId
        {
            get { return _FileId; }
            set { if (_FileId == value) return; _FileId = value;}
        }
    }
}
