/*
 * Stores a cooperative server checkpoint as JSON inside an envelope carrying a SHA-256 digest of
 * the payload. The constructor opens a sibling ".lock" file exclusively and keeps it until
 * Dispose. Read validates size, digest and save shape; Write builds the envelope, writes a
 * temporary file and swaps it in.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PelnoZa.Simulation;
using UnityEngine;
namespace PelnoZa.Multiplayer
{
    [Serializable] public sealed class CoopProfile { public string token; public ulong actor; }
    [Serializable] public sealed class CoopServerSave { public CoopCheckpoint workshop; public CoopProfile[] profiles; public int version = 1; }
    public sealed class CoopSaveStore:System.IDisposable
    {
        string path;FileStream lease;
        /// <summary>
        /// FileShare.None means a second store on the same path throws while this one is
        /// undisposed.
        /// </summary>
        public CoopSaveStore(string file){path=Path.GetFullPath(file);Directory.CreateDirectory(Path.GetDirectoryName(path));lease=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        public CoopServerSave Read()
        {
            if(!File.Exists(path))return null;
            // The 1048576-byte cap is checked before reading and mirrors the cap Write enforces.
            if(new FileInfo(path).Length>1048576)throw new InvalidDataException("Cooperative checkpoint exceeds its size limit.");
            Envelope envelope=JsonUtility.FromJson<Envelope>(File.ReadAllText(path));
            // Null is returned only for a missing file; a digest mismatch throws instead.
            if(envelope==null||envelope.version!=1||envelope.payload==null||envelope.sha256!=Digest(envelope.payload))throw new InvalidDataException("Cooperative checkpoint is incomplete or corrupted; no automatic rollback performed.");
            // An empty profiles array passes; more than two fails.
            CoopServerSave save=JsonUtility.FromJson<CoopServerSave>(envelope.payload);if(save==null||save.version!=1||save.workshop==null||save.profiles==null||save.profiles.Length>2)throw new InvalidDataException("Invalid cooperative server save.");return save;
        }
        public void Write(CoopServerSave save)
        {
            string payload=JsonUtility.ToJson(save),json=JsonUtility.ToJson(new Envelope{payload=payload,sha256=Digest(payload)});
            byte[] bytes=Encoding.UTF8.GetBytes(json);if(bytes.Length>1048576)throw new InvalidDataException("Cooperative checkpoint exceeds its size limit.");
            // Flush(true) pushes the bytes to disk before the swap below.
            string temporary=path+".tmp";using(var stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            // The prior checkpoint survives as ".bak"; the first write has nothing to replace, so
            // it moves instead.
            if(File.Exists(path))File.Replace(temporary,path,path+".bak");else File.Move(temporary,path);
        }
        /// <summary>
        /// Removing the dashes from BitConverter's "AB-CD" pairs and lowercasing gives 64 hex
        /// characters.
        /// </summary>
        static string Digest(string payload) {using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-","").ToLowerInvariant();}
        public void Dispose(){lease.Dispose();}
        [Serializable] sealed class Envelope { public string payload; public string sha256; public int version = 1; }
    }
}
