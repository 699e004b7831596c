/*
 * Converts between byte arrays and structs, slices, joins and hex-formats byte arrays, computes a
 * 16-bit checksum, and deep-copies object graphs by reflection. Struct reads go through a layout
 * check cached per type: when a type holds no references and its managed and marshalled sizes
 * agree, bytes are reinterpreted through spans, and otherwise each struct is built with
 * Marshal.PtrToStructure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GalvaRia.Util
{
    public class ByteHelper
    {
        /// <summary>
        /// Because the class is generic and static, the runtime computes one IsBlittable/Size pair
        /// for each T the first time it is touched and reuses that pair on every later call.
        /// </summary>
        private static class FastStructLayout<T>
            where T : struct
        {
            public static readonly bool IsBlittable;

            public static readonly int Size;

            static FastStructLayout()
            {
                // 含引用或 GC 托管字段的结构体绝不能走 MemoryCopy 路径，直接视为不安全。
                if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                {
                    IsBlittable = false;
                    Size = 0;
                    return;
                }

                // 没有引用字段时，Unsafe/Marshal 的 sizeof 应一致；用 Marshal 再核对，排除两套
                // 计算不一致（例如 .NET 当前实现里对 blittable 嵌套结构体的 sizeof 差异）造成
                // 字段错位。任何不一致都退回反射路径，确保语义与原实现完全一致。
                int unsafeSize = Unsafe.SizeOf<T>();
                int marshalSize;
                try
                {
                    // Marshal.SizeOf throws for types it cannot marshal, such as generic structs,
                    // and those types fall back to the reflection path.
                    marshalSize = Marshal.SizeOf<T>();
                }
                catch
                {
                    IsBlittable = false;
                    Size = 0;
                    return;
                }

                IsBlittable = unsafeSize == marshalSize;
                Size = marshalSize;
            }
        }
        public static byte[] SubBytes(byte[] source_bytes, int start_index, int sub_length)
        {
            byte[] sub_bytes = new byte[sub_length];
            Array.Copy(source_bytes, start_index, sub_bytes, 0, sub_length);
            return sub_bytes;
        }
        /// <summary>
        /// A count of int.MaxValue means read as many whole structs as fit after start_index. For
        /// example, a 20-byte array, start_index 2 and an 8-byte struct give (20 - 2) / 8 = 2
        /// structs, and the trailing 2 bytes are ignored.
        /// </summary>
        public static List<T> BytesToMultipleStruct<T>(byte[] arr, int start_index = 0, int count = int.MaxValue) where T : struct
        {
            if (FastStructLayout<T>.IsBlittable)
            {
                int structSize = FastStructLayout<T>.Size;
                int structCount = count;
                if (structCount == int.MaxValue)
                {
                    structCount = (arr.Length - start_index) / structSize;
                }

                List<T> structList = new List<T>(structCount);
                // The span covers exactly structSize * structCount bytes, so an explicit count
                // larger than the data throws instead of reading past the array.
                ReadOnlySpan<T> structSpan = MemoryMarshal.Cast<byte, T>(
                    new ReadOnlySpan<byte>(arr, start_index, structSize * structCount));
                for (int i = 0; i < structSpan.Length; i++)
                {
                    structList.Add(structSpan[i]);
                }

                return structList;
            }

            Type type = typeof(T);
            int byte_cout = Marshal.SizeOf(type);
            int _count = count;
            if (_count == int.MaxValue)
            {
                _count = (arr.Length - start_index) / byte_cout;
            }
            List<T> _list = new List<T>(_count);
            unsafe
            {
                fixed (byte* ptr = arr)
                {
                    for (int i = 0; i < _count; i++)
                    {
                        IntPtr _ptr = new IntPtr(ptr + start_index + byte_cout * i);
                        T str = (T)Marshal.PtrToStructure(_ptr, type)!;
                        _list.Add(str);
                    }
                }
            }
            return _list;
        }
        public static T BytesToStruct<T>(byte[] arr, int start_index = 0) where T : struct
        {
            if (FastStructLayout<T>.IsBlittable)
            {
                // The span constructor throws when fewer than Size bytes remain after start_index.
                return MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(arr, start_index, FastStructLayout<T>.Size));
            }

            Type type = typeof(T);
            unsafe
            {
                fixed (byte* ptr = arr)
                {
                    IntPtr _ptr = new IntPtr(ptr + start_index);
                    T str = (T)Marshal.PtrToStructure(_ptr, type)!;
                    return str;
                }
            }
        }
        /// <summary>
        /// The output length is Marshal.SizeOf of the value, the same size the reflection read path
        /// steps by.
        /// </summary>
        public static byte[] StructToBytes<T>(T struct_object) where T : struct
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(struct_object);
            //byte数组长度等于结构体大小
            byte[] bytes = new byte[size];
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将结构体拷到分配好的内存空间
            Marshal.StructureToPtr(struct_object, structPtr, false);
            //从内存空间拷到byte数组
            Marshal.Copy(structPtr, bytes, 0, size);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回byte数组
            return bytes;
        }
        public static byte[] CombineBytes(params byte[][] many_bytes)
        {
            // The result is sized to the sum of all input lengths, and each input is copied right
            // after the previous one; for example, {1,2} and {3} give {1,2,3}, written at offsets
            // 0 and 2.
            byte[] result = new byte[many_bytes.Sum(array => array.Length)];
            int offset = 0;
            foreach (byte[] subBytes in many_bytes)
            {
                subBytes.CopyTo(result, offset);
                offset += subBytes.Length;
            }
            return result;
        }
        /// <summary>
        /// Keeps a 16-bit register split into crc_h and crc_l, both starting at 0xFF, and returns
        /// it as hex with the low byte first. For an empty array the loop never runs and the result
        /// is "FFFF".
        /// </summary>
        public static string GetCRCStr(byte[] data)
        {
            byte crc_l = 0xFF; //定义数据块的低位字节
            byte crc_h = 0xFF; //定义数据块的高位字节
            byte temp = 0x01; //中间变量
            byte ch = 0xA0; //0x1021的反序0x8408 的高位

            for (int index = 0; index < data.Length; index++) //预存储数组中的数据依次移入数据缓冲区 的高字节
            {
                crc_l = (byte)(data[index] ^ crc_l);
                for (int i = 0; i <= 7; i++) //数据块中的每一位依次移入8位数据缓冲区
                {
                    int temp_h = crc_h;
                    int temp_l = crc_l;
                    // Shifting both bytes right and carrying crc_h's lowest bit into crc_l's top
                    // bit below together shift the whole 16-bit register right by one.
                    crc_h >>= 1;
                    crc_l >>= 1; //数据缓冲区已经移走低位，高位补0，
                    if ((temp_h & 1) == 1) //检查移出的高字节的低位，如果是1则进行补位操作
                    {
                        crc_l |= 0x80;
                    }
                    if ((temp_l & 1) == 1) //检查移出的低字节的低位，如果是1则与多项式码异或
                    {
                        crc_h ^= ch;
                        crc_l ^= temp;
                    }
                }
            }

            return ByteToHexStr(new byte[2] { crc_l, crc_h }, 2);
        }
        /// <summary>
        /// Formats the first size bytes as two uppercase hex digits each, so {0x0A, 0xFF} with size
        /// 2 gives "0AFF". A null array gives an empty string, and a size beyond the array length
        /// throws.
        /// </summary>
        public static string ByteToHexStr(byte[] bytes, int size)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (int i = 0; i < size; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;
        }
        /// <summary>
        /// Strings and value types are returned unchanged; a struct is copied by value, but any
        /// references inside it stay shared. Arrays, IList instances and other objects are rebuilt
        /// recursively.
        /// </summary>
        public static T DeepCopy<T>(T source)
        {
            if (source == null || source is string || source.GetType().IsValueType)
            {
                return source;
            }
            if (source is Array array)
            {
                // The copy is a one-dimensional array of the same element type and length, filled
                // with a deep copy of each element.
                var copy = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(DeepCopy(array.GetValue(i)), i);
                }
                return (T)(object)copy;
            }
            if (source is System.Collections.IList list)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(source.GetType())!;
                foreach (var item in list)
                {
                    copy.Add(DeepCopy(item));
                }
                return (T)(object)copy;
            }
            object target = Activator.CreateInstance(source.GetType())!;
            // Copies every instance field that the runtime type reports, public or not, into a
            // fresh instance made by its parameterless constructor.
            FieldInfo[] fields = source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (FieldInfo field in fields)
            {
                try
                {
                    // A field whose read, copy or write throws is skipped and keeps whatever value
                    // the constructor gave it.
                    field.SetValue(target, DeepCopy(field.GetValue(source)));
                }
                catch (Exception)
                {

                }
            }
            return (T)target;
        }
    }
}
