/*
 * Converts WebSocket text messages to and from a small binary format in which each character
 * carries one byte. parse reads a version-1 header (code, message, width, height) and a Base64
 * image into a Payload; pack builds the reply frame. The caller fills in Payload.session
 * afterwards.
 */
using System;
using System.Linq;
using System.Text;
using SuperWebSocket;

namespace ObmeTix
{
    
    /// <summary>
    /// A value type, so a copy is queued. success is false unless parse finishes a version-1 frame.
    /// </summary>
    struct Payload
    {
        public bool success;
        public WebSocketSession session;
        
        public int version;
        public int code;
        public string msg;
        public int width;
        public int height;
        public byte[] image;

    }
    
    class PayloadUtil
    {
        public static Payload parse(string message) {
        
            Payload payload = new Payload();
            payload.success = false;
            
            // ISO-8859-1 maps each character 0–255 to the same byte value, so the text gives back
            // the raw frame bytes.
            byte[] data = Encoding.GetEncoding("ISO-8859-1").GetBytes(message);
	
            int idx = 0;
            payload.version = data[idx++];
            // Only version 1 is decoded; other versions return success false. Input shorter than
            // the header throws from array indexing.
            switch(payload.version) {
                case 1:
                    payload.code = data[idx++];
                    int length = data[idx++];

                    if (length > 0) {
                        payload.msg = new ASCIIEncoding().GetString(data, idx, length);
                        idx+=length;
                    }
                    
                    // Little-endian 16-bit values, e.g. bytes 0x50 0x00 give 80 mm.
                    payload.width  = data[idx++] + (data[idx++]<<8);
                    payload.height = data[idx++] + (data[idx++]<<8);
                    
                    // Every byte after the height is Base64 text for the image bytes.
                    var base64str = Encoding.UTF8.GetString(data.Skip(idx).ToArray());
                    
                    payload.image = Convert.FromBase64String(base64str);
                    
                    payload.success = true;
                    break;
            }
            return payload;
        }

        public static string pack(int code, string msg) {
            // Frame layout: version 1, code, message length, then ASCII message bytes. A code of
            // -1 is cast to the byte 0xFF.
            byte[] data = new byte[msg.Length + 3];
            
            data[0] = 0x01;
            
            data[1] = (byte) code;
            data[2] = (byte) msg.Length;
            if (msg.Length > 0) {
                byte[] NOTICE = new ASCIIEncoding().GetBytes(msg);
                Array.Copy(NOTICE, 0, data, 3, NOTICE.Length);
            }
            
            return Encoding.GetEncoding("ISO-8859-1").GetString(data);
        }
    }
}
