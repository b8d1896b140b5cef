using System;
using System.Linq;
using Newtonsoft.Json;
using ReactiveUI;

namespace LAIR.Core.IR
{
    /// <summary>
    /// OptIn: only the members marked [JsonProperty] go into GetJson output.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class IrFile : ReactiveObject, IEquatable<IrFile>
    {
        [JsonProperty]
        public string ID { get; private set; }

        [JsonProperty]
        public byte[] Data { get; private set; }

        private string _name;
        [JsonProperty]
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }

        private string _fileName;
        [JsonProperty]
        public string FileName
        {
            get => _fileName;
            set => this.RaiseAndSetIfChanged(ref _fileName, value);
        }

        private float _gain;

        [JsonProperty]
        public float Gain
        {
            get => _gain;
            set => this.RaiseAndSetIfChanged(ref _gain, value);
        }

        private IrFile()
        {
        }

        /// <summary>
        /// When created by default using a byte[] on startup
        /// This means the data is valid already, and straight from an IR wav file
        /// </summary>
        public IrFile(byte[] data, string fileName)
        {
            Data = data;
            
            // Data must be exactly IR_MAXSAMPLES * 3 bytes. Any other length throws, so the object
            // is never built.
            if (data.Length != Common.IR_MAXSAMPLES * 3)
                throw new Exception("Incorrect IR data length for IR FILE.");
            
            _name = fileName;
            _fileName = fileName;
            ID = Guid.NewGuid().ToString();
            _gain = 0;
        }

        /// <summary>
        /// This creates a blank IR with a custom name.
        /// You can then copy the IrData from another object instance later.
        /// </summary>
        public IrFile(string name)
        {
            _name = name;
            _fileName = "no file";
            ID = Guid.NewGuid().ToString();
            // Holds a single byte until CopyDataFromOtherIR replaces it, so it would not meet the
            // length rule of the other constructor.
            Data = new byte[1];
            _gain = 10;
        }

        /// <summary>
        /// Equality is by ID only. A null other compares unequal, because the public constructors
        /// always set an ID.
        /// </summary>
        public bool Equals(IrFile? other)
        {
            return ID == other?.ID;
        }

        /// <summary>
        /// Takes the other's ID as well, so both objects compare equal afterwards. Name is kept.
        /// Fields are written directly, so FileName and Gain raise no change notifications.
        /// </summary>
        public void CopyDataFromOtherIR(IrFile other)
        {
            Data = other.Data.ToArray();
            ID = other.ID;
            _fileName = other.FileName;
            _gain = other.Gain;
        }

        public override string ToString()
        {
            return Name;
        }

        public string GetJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
