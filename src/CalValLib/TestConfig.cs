/*
 * Top-level test configuration that gathers scanners, calibrators and optional temperature, oven
 * and vacuum sections. List and each Save overload serialize the whole object as indented JSON.
 * The Save overloads differ only in the target path, and each overwrites an existing file.
 * HasAbsoluteTargets and HasDifferentialTargets scan the scanner list for each model kind, so a
 * mixed list makes both return true.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;


namespace CalValLib;


public class TestConfig : IConfig
{
        public string Name{get;set;} = "unknown";
        public string Description{get;set;} = "";
        public string LogLevel{get;set;} = "Info";
        public List<ScannerConfig> Scanners {get;set;} = new();
        public List<CalibratorConfig> Calibrators {get;set;} = new();
        public TemperatureConfig? Temperatures {get;set;}
        public OvenConfig? Oven {get;set;}
        public VacuumConfig? Vacuum {get;set;} 
        public string List()
        {
            JsonSerializerOptions options = new JsonSerializerOptions {WriteIndented = true};
            return JsonSerializer.Serialize(this, options);
        }
        public int Set<T>(string key, T val)
        {
            return 0;
        }

        public T Get<T>(string key)
        {
            throw new NotImplementedException();
        }

        public void Save()
        {
            JsonSerializerOptions options = new JsonSerializerOptions {WriteIndented = true};
            // With Name "run1" this writes ./run1.json relative to the working directory.
            string fp = "./"+this.Name+".json";
            string data = JsonSerializer.Serialize(this, options);
            File.WriteAllText(fp, data);
        }
        public void Save(string basepath)
        {
            JsonSerializerOptions options = new JsonSerializerOptions {WriteIndented = true};
            string fp = basepath+"/"+this.Name+".json";
            string data = JsonSerializer.Serialize(this, options);
            File.WriteAllText(fp, data);
        }       

        public void Save(string basepath, string suffix)
        {
            JsonSerializerOptions options = new JsonSerializerOptions {WriteIndented = true};
            // With basepath "out", Name "run1" and suffix "_v" this writes out/run1_v.json.
            string fp = basepath+"/"+this.Name+suffix+".json";
            string data = JsonSerializer.Serialize(this, options);
            File.WriteAllText(fp, data);
        }    

        /// <summary>
        /// Returns true at the first scanner that is an absolute model, and false for an empty
        /// list.
        /// </summary>
        internal bool HasAbsoluteTargets(){
            foreach(ScannerConfig sc in Scanners){
                if(sc.IsAbsoluteModel()){
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns true at the first scanner that is not an absolute model, and false for an empty
        /// list.
        /// </summary>
        internal bool HasDifferentialTargets(){
            foreach(ScannerConfig sc in Scanners){
                if(!sc.IsAbsoluteModel()){
                    return true;
                }
            }
            return false;
        }

}
