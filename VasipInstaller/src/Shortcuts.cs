using System;
using System.IO;
using System.Linq;
using System.Text;

namespace VasipInstaller {
/// <summary>
/// Windows shell links (.lnk) written and read in their documented binary format (MS-SHLLINK), so
/// no shell COM object is needed: a ShellLinkHeader, a LinkInfo whose LocalBasePath (ANSI and
/// Unicode) is the target, and the working directory as Unicode StringData.
/// </summary>
internal static class Shortcuts {
    private static readonly Guid LinkClsid=new Guid("00021401-0000-0000-C000-000000000046");
    private const int HasLinkTargetIdList=0x1, HasLinkInfo=0x2, HasWorkingDir=0x10, IsUnicode=0x80;
    internal static void Create(string shortcut, string target, string workingDirectory) {
        byte[] ansi=Encoding.Default.GetBytes(target+"\0"), wide=Encoding.Unicode.GetBytes(target+"\0");
        // LinkInfo offsets: a 0x24-byte header (with the Unicode offsets), a 17-byte VolumeID with
        // an empty label, then each path followed by its empty CommonPathSuffix.
        int basePath=0x24+17, suffix=basePath+ansi.Length, wideBasePath=suffix+1, wideSuffix=wideBasePath+wide.Length, size=wideSuffix+2;
        using(var w=new BinaryWriter(File.Create(shortcut))) {
            // Header: size, CLSID, flags, FILE_ATTRIBUTE_NORMAL, three FILETIMEs and the file size
            // left zero, icon index 0, SW_SHOWNORMAL, no hotkey, reserved.
            w.Write(0x4C); w.Write(LinkClsid.ToByteArray()); w.Write(HasLinkInfo|HasWorkingDir|IsUnicode); w.Write(0x80); w.Write(new byte[28]); w.Write(0); w.Write(1); w.Write(new byte[12]);
            // VolumeIDAndLocalBasePath; the VolumeID says DRIVE_FIXED with serial 0.
            foreach(var value in new[]{size,0x24,1,0x24,basePath,0,suffix,wideBasePath,wideSuffix,17,3,0,0x10}) w.Write(value);
            w.Write((byte)0); w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);
            w.Write((ushort)workingDirectory.Length); w.Write(Encoding.Unicode.GetBytes(workingDirectory));
            w.Write(0);
        }
    }
    /// <summary>
    /// True when the link's LocalBasePath plus CommonPathSuffix names the target; a file that is
    /// not a shell link, or a link without a local path, points elsewhere.
    /// </summary>
    internal static bool PointsTo(string shortcut, string target) {
        var b=File.ReadAllBytes(shortcut);
        if(b.Length<0x4C || BitConverter.ToInt32(b,0)!=0x4C || new Guid(b.Skip(4).Take(16).ToArray())!=LinkClsid) return false;
        int flags=BitConverter.ToInt32(b,0x14), info=0x4C;
        if((flags&HasLinkTargetIdList)!=0) info+=2+BitConverter.ToUInt16(b,info);
        if((flags&HasLinkInfo)==0 || (BitConverter.ToInt32(b,info+8)&1)==0) return false;
        Func<int,int> at=field=>info+BitConverter.ToInt32(b,info+field);
        // A header of 0x24 bytes or more carries Unicode offsets, which are preferred to ANSI.
        var path=BitConverter.ToInt32(b,info+4)>=0x24 ? Text(b,at(0x1C),2)+Text(b,at(0x20),2) : Text(b,at(0x10),1)+Text(b,at(0x18),1);
        return Paths.Same(path,target);
    }
    private static string Text(byte[] b, int start, int width) {
        int end=start; while(b[end]!=0 || width==2 && b[end+1]!=0) end+=width;
        return (width==2?Encoding.Unicode:Encoding.Default).GetString(b,start,end-start);
    }
}
}
