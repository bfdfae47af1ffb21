using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BrileVik {
    /// <summary>
    /// Podešavanja iz help.json (pored .exe): adresa ticket sistema i
    /// podaci o partneru i računaru koji idu u tiket.
    /// </summary>
    [DataContract]
    internal sealed class HelpConfig {
        // Vrijednosti koje se čuvaju za AdminForm.DepartmentLabels, istim redom.
        public static readonly string[] Departments = { "klasifikacija", "podrska", "servis" };

        [DataMember(Name = "ticketUrl", Order = 0)] public string TicketUrl;
        [DataMember(Name = "department", Order = 1)] public string Department;
        [DataMember(Name = "id", Order = 2)] public string Id;
        [DataMember(Name = "code", Order = 3)] public string Code;
        [DataMember(Name = "firma", Order = 4)] public string Firma;
        [DataMember(Name = "loc", Order = 5)] public string Loc;
        [DataMember(Name = "opis", Order = 6)] public string Opis;

        private static readonly DataContractJsonSerializer Serializer =
            new DataContractJsonSerializer(typeof(HelpConfig));

        // null ako fajl ne postoji ili nije ispravan JSON.
        public static HelpConfig Load(string path) {
            try {
                using (var stream = File.OpenRead(path))
                    return (HelpConfig)Serializer.ReadObject(stream);
            } catch {
                return null;
            }
        }

        public void Save(string path) {
            using (var stream = File.Create(path))
                Serializer.WriteObject(stream, this);
        }
    }
}
