using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace com.gallavik.csbox.ui
{
    /// <summary>
    /// One row of the list: a local file to upload (Uploadable, with its Path) or a remote file.
    /// Each change is raised so that the columns follow changes made in code.
    /// </summary>
    class ListItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool uploadable;
        private bool isChecked;
        private string path;
        private string name;
        private long size;
        private DateTime date;
        private string message;

        public bool Uploadable { get { return uploadable; } set { setField(ref uploadable, value); } }
        public bool Checked { get { return isChecked; } set { setField(ref isChecked, value); } }
        public string Path { get { return path; } set { setField(ref path, value); } }
        public string Name { get { return name; } set { setField(ref name, value); } }
        public long Size { get { return size; } set { setField(ref size, value); } }
        public DateTime Date { get { return date; } set { setField(ref date, value); } }
        public string Message { get { return message; } set { setField(ref message, value); } }

        private void setField<T>(ref T field, T value, [CallerMemberName] string property = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
