using System;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using Logger;
using Common;

namespace Communication.Tcp
{
    /// <summary>
    /// Gateway-класс для обработки байтового потока байтов.
    /// </summary>
    public sealed class TcpPacketGateway
    {
        /// <summary>
        /// Префикс, добавляемый к сообщению лога
        /// </summary>
        private const string LOG_MESSAGE_PREFIX = "[Communication] ";

        /// <summary>
        /// Таймаут ожидания ответа от Enviro
        /// </summary> 
        private const int RECEIVE_TIMEOUT = 3000000;

        /// <summary>
        /// Таймаут отправки данных Enviro
        /// </summary>
        private const int SEND_TIMEOUT = 300000;

        /// <summary>
        /// Таймаут ожидания ответа от GPIO
        /// </summary>
        private const int GPIO_RECEIVE_TIMEOUT = 15000;

        /// <summary>
        /// IP сервера
        /// </summary>
        private readonly string __ServerHost;

        /// <summary>
        /// Порт GPIO
        /// </summary>
        private readonly ushort __GPIOPort;        

        /// <summary>
        /// Порт команд Request-Response
        /// </summary>
        private readonly ushort __SendRecievePort;

        /// <summary>
        /// Порт команд Notification
        /// </summary>
        private readonly ushort __NotifyPort;  

        /// <summary>
        /// Задача-слушатель сокета
        /// </summary>
        private ListenThreadJob __ListenNotifyThreadJob;


        #region Values read from network stream

        /// <summary>
        /// Буфер заголовка пакета сокета Send-Receive
        /// </summary>
        private readonly byte[] __SendReceiveHeader;

        /// <summary>
        /// Буфер заголовка пакета сокета Notify
        /// </summary>
        private readonly byte[] __NotifyHeader;

        /// <summary>
        /// Буфер заголовка пакета сокета GPIO
        /// </summary>
        private readonly byte[] __GPIOHeader;

        /// <summary>
        /// Буфер тела пакета сокета Send-Receive
        /// </summary>
        private readonly byte[] __SendReceiveData;

        /// <summary>
        /// Буфер тела пакета сокета Notify
        /// </summary>
        private readonly byte[] __NotifyData;

        /// <summary>
        /// Буфер тела пакета сокета GPIO
        /// </summary>
        private readonly byte[] __GPIOData;



        #endregion

        /// <summary>
        /// Сокет Send-Receive
        /// </summary>
        private Socket __SendReceiveSocket;

        /// <summary>
        /// Сокет Notify
        /// </summary>
        private Socket __NotifySocket;

        /// <summary>
        /// Сокет GPIO
        /// </summary>
        private Socket __GPIOSocket;

        /// <summary>
        /// Создание сокет-соединения Notification
        /// </summary>
        private readonly bool __CreateNotificationConnection;

        /// <summary>
        /// Событие, с которым производится оповещение об получении данных с сервера
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Создает TCP-гейтвей по указанным IP и порту сервера Enviro.
        /// </summary>
        /// <param name="host">IP сервера</param>
        /// <param name="gpioPort">Порт GPIO</param>
        /// <param name="sendReceivePort">Порт Request-Response</param>
        /// <param name="notifyPort">Порт Notify</param>
        public TcpPacketGateway(string host, ushort gpioPort, ushort sendReceivePort, ushort notifyPort)
        {
            // Default ports are used when a port is passed as 0: GPIO 3333, request/response 4444,
            // notify 5555.
            if (string.IsNullOrEmpty(host))
                throw new ArgumentException(null, "host");

            // Always true here, so all paths that depend on the notify socket are active.
            __CreateNotificationConnection = true;

            //set default ports
            if (gpioPort == 0)
                gpioPort = 3333;

            if (sendReceivePort == 0)
                sendReceivePort = 4444;

            if (notifyPort == 0)
                notifyPort = 5555;


            __ServerHost = host;
            __GPIOPort = gpioPort;
            __SendRecievePort = sendReceivePort;
            __NotifyPort = notifyPort;

            __GPIOHeader = new byte[TcpPacketHeader.Size];
            __SendReceiveHeader = new byte[TcpPacketHeader.Size];
            __NotifyHeader = new byte[TcpPacketHeader.Size];

            // Each channel owns its own header and 8120-byte body buffer. The buffers are reused
            // for every message, so two concurrent calls on the same channel would overwrite each
            // other's data.
            __GPIOData = new byte[8120];
            __SendReceiveData = new byte[8120];
            __NotifyData = new byte[8120];
        }

        #region Public properties

        /// <summary>
        /// Состоянии соединения
        /// </summary>
        public bool IsConnected {
            get {
                // The gateway counts as connected only when every socket is connected, so losing
                // one channel makes CheckSocketConnection fail on all of them.
                return __SendReceiveSocket != null && __SendReceiveSocket.Connected && __GPIOSocket != null && __GPIOSocket.Connected && (!__CreateNotificationConnection || (__NotifySocket != null && __NotifySocket.Connected));
            }
        }

        /// <summary>
        /// IP сервера
        /// </summary>
        public string ServerHost {
            get { 
                return __ServerHost;
            }
        }

        #endregion
        
        /// <summary>
        /// Разрывает соединение.
        /// </summary>
        /// <param name="socket"></param>
        private void DisconnectSocket(Socket socket) {
            try {
                if (socket != null) {
                    // A socket whose link has already dropped is closed too, without a shutdown.
                    if (socket.Connected)
                        socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    // Sets only the local copy of the reference, so the field still holds the
                    // closed socket.
                    socket = null;
                }
            } catch (SocketException e) {
                Log.Write(LOG_MESSAGE_PREFIX + e.Message);
            }            
        }

        /// <summary>
        /// Устанавливает соединение с Enviro.
        /// </summary>
        /// <param name="socket">Gateway сокет</param>
        /// <param name="port">Порт для соединения</param>
        private void ConnectSocket(ref Socket socket, ushort port){
            if (socket != null && socket.Connected) {
                // Disconnect with reuse is followed by creating a new socket anyway, so the old
                // instance is closed.
                socket.Disconnect(true);
                socket.Close();
            }
            try {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {
                    ExclusiveAddressUse = false,
                    DontFragment = true, 
                    NoDelay = true
                };
                IPAddress hostIP;
                if (!IPAddress.TryParse(__ServerHost, out hostIP)) {
                    throw new TcpCommunicationException("Unable to parse host IP");
                }

                IPEndPoint ep = new IPEndPoint(hostIP, port);
                socket.Connect(ep);
                // The send timeout is set after Connect; the receive timeout is set by
                // ConnectToServer per channel.
                socket.SendTimeout = SEND_TIMEOUT;
            } catch (SocketException e) {
                socket.Close();
                throw new TcpCommunicationException("Unable to connect to the server: " + e.Message);
            }
        }

        /// <summary>
        /// Проверяет контрольную сумму принятых данных.
        /// </summary>
        /// <param name="byteData">Принятые данные</param>
        /// <param name="header">Заголовок пакета</param>
        /// <exception cref="TcpCommunicationException">Контрольная сумма принятых данных не соответсвует контрольной сумме в заголовке.</exception>
        private void CheckAcceptedData(byte[] byteData, TcpPacketHeader header) {
            // This is a one-byte checksum over the payload, not a real CRC32, and it must match
            // the sender's ProcessSimpleSum exactly.
            byte computedChecksum = ChecksumCalculator.ProcessSimpleSum(byteData);
            if (computedChecksum != header.Checksum) {
                throw new TcpCommunicationException("computedCrc32 != header.Crc32");
            }
        }

        /// <summary>
        /// Создает заголовок к передаваемым данным с подсчетом контрольной суммы
        /// </summary>
        /// <param name="data">Данные для подсчета контрольной суммы</param>
        /// <param name="headerBuffer">Значение заголовка пакета</param>
        private void CreateHeader(byte[] data, byte[] headerBuffer) {
            byte checksum = ChecksumCalculator.ProcessSimpleSum(data);
            // Header layout: bytes 0-3 hold the payload length from BitConverter (machine byte
            // order, little-endian on x86), and byte 4 holds the checksum. For example, a 10-byte
            // payload gives 0A 00 00 00 followed by the checksum.
            byte[] size = BitConverter.GetBytes(data.Length);
            Array.Copy(size, 0, headerBuffer, 0, size.Length);
            headerBuffer[size.Length] = checksum;
        }

        /// <summary>
        /// Посылает заголовок
        /// </summary>
        /// <param name="socket">Сокет, по которому отправляется заголовок</param>
        /// <param name="data">Данные</param>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/>содержит null.</exception>
        /// <exception cref="ServerConnectionLostException">Соединение с сокетом потеряно.</exception>
        private void SendHeader(Socket socket, byte[] headerBuffer, byte[] data) {
            if (socket == null) {
                throw new ArgumentNullException("socket");
            }


            // A disconnected socket silently skips the send, and the caller is not told.
            if (!socket.Connected) {
                return;
            }


            CreateHeader(data, headerBuffer);
            try {
                socket.Send(headerBuffer, headerBuffer.Length, SocketFlags.None);
            }
            catch (SocketException exc)
            {
                throw new ServerConnectionLostException(exc.Message);
            }
            catch (TcpCommunicationException e)
            {
                throw new ServerConnectionLostException(e.Message);
            }
        }

        /// <summary>
        /// Получает с указанного сокета заголовок пакета данных
        /// </summary>
        /// <param name="socket">Сокет, с которого получаются данные</param>
        /// <returns>Значение заголовка</returns>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/>содержит null.</exception>
        /// <exception cref="SocketException">Ошибка сокета.</exception>
        private TcpPacketHeader ReceiveHeader(Socket socket, byte[] headerBuffer) {
            if (socket == null) {
                throw new ArgumentNullException("socket");
            }
            TcpPacketHeader header = TcpPacketHeader.Empty;
            
            //каждый пакет содержит 4 байта длины пакета и байт контрольной суммы
            int headerLength = TcpPacketHeader.Size;
           
            try
            {
                int readBytes = 0;
                // A header split across TCP segments is read on until all 5 bytes have arrived.
                while (readBytes < headerLength)
                {
                    CheckSocketConnection(socket);
                    int got = socket.Receive(headerBuffer, readBytes, headerLength - readBytes, SocketFlags.None);
                    if (got == 0)
                    {
                        // A zero-byte read means the peer closed the connection.
                        throw new ServerConnectionLostException("Socket with port " + ((IPEndPoint)socket.RemoteEndPoint).Port + " lost connection");
                    }
                    readBytes += got;
                }
            
                if (readBytes != headerLength) {
                    throw new TcpCommunicationException("readBytes != size");
                }


                byte[] size = new byte[4];
                Array.Copy(headerBuffer,0,size,0,size.Length);
                // A negative length rejects corrupt headers. A zero length yields TcpPacketHeader
                // with length 0, which ReceiveData may treat as Empty.
                int messageSize = BitConverter.ToInt32(size, 0);
                if (messageSize < 0) {
                    throw new TcpCommunicationException("messageSize < 0");
                }

                byte checksum = headerBuffer[size.Length];
                
                header = new TcpPacketHeader(messageSize, checksum);
            }
            catch (System.IO.IOException e)
            {
                throw new ServerConnectionLostException(e.Message);
            }
            return header;
        }

        /// <summary>
        /// Проверка соединения с сервером
        /// </summary>
        /// <param name="socket">Проверяемый сокет</param>
        private void CheckSocketConnection(Socket socket) {
            if (!socket.Connected) {
                throw new ServerConnectionLostException("Socket lost connection");
            }


            if (!this.IsConnected) { 
                throw new ServerConnectionLostException("Server connection was lost");
            }

        }

        /// <summary>
        /// Посылает данные. Если размер данных привышает 8120 байт, они посылаются несколькими
        /// пакетами с параметром <seealso cref="SocketFlags.Partial"/>
        /// </summary>
        /// <param name="socket">Сокет, по которому отправляются данные</param>
        /// <param name="dataBuffer">Буфер с данными</param>
        /// <param name="data">Данные</param>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/>содержит null.</exception>
        /// <exception cref="ServerConnectionLostException">Соединение с сокетом потеряно.</exception>
        private void SendData(Socket socket, byte[] dataBuffer, byte[] data) {
            if (socket == null) {
                throw new ArgumentNullException("socket");
            }


            if (!socket.Connected) {
                return;
            }
            
            
            try {
                int sentBytes = 0;
                do {
                    // Sends in chunks of at most 8120 bytes to fit the channel buffer. For
                    // example, 20000 bytes go out as 8120, 8120 and 3760.
                    int sendbufferLength = (data.Length - sentBytes) > 8120 ? 8120 : (data.Length - sentBytes);
                    Array.Copy(data, sentBytes, dataBuffer, 0, sendbufferLength);
                    // Send's return value is ignored, so each chunk is assumed to be sent in full.
                    socket.Send(dataBuffer, sendbufferLength, SocketFlags.Partial);
                    
                    sentBytes += sendbufferLength;
                    if (sentBytes > data.Length) {
                        throw new TcpCommunicationException("sentBytes > __LastHeaderLength");
                    }
                } while (sentBytes < data.Length);
            }
            catch (System.IO.IOException e)
            {
                throw new ServerConnectionLostException(e.Message);
            }
            catch (SocketException exc)
            {
                throw new ServerConnectionLostException(exc.Message);
            }
        }

        /// <summary>
        /// Получает с указанного сокета данные. Если размер данных привышает 8120 байт, они получаются несколькими
        /// пакетами с параметром <seealso cref="SocketFlags.Partial"/>
        /// </summary>
        /// <param name="socket">Сокет, с которого принимаются данные</param>
        /// <param name="dataBuffer">Буфер с данными</param>
        /// <param name="header">Заголовок пакета</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Переданная сигнатура заголовка не совпадает с приемлемым значением.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/>содержит null.</exception>
        /// <exception cref="ServerConnectionLostException">Соединение с сокетом потеряно.</exception>
        private byte[] ReceiveData(Socket socket, byte[] dataBuffer, TcpPacketHeader header) {
            // TcpPacketHeader.Empty is the "no header yet" sentinel, so it cannot describe a
            // packet.
            if (header.Equals(TcpPacketHeader.Empty)) {
                throw new ArgumentNullException("header");
            }
            if (socket == null) {
                throw new ArgumentNullException("socket");
            }

            List<byte> bytesList = new List<byte>(Math.Min(header.Length, 8120));
            int readBytes = 0;


            try
            {
                do
                {
                    CheckSocketConnection(socket);
                    int bytesToRead = header.Length - readBytes;
                    int messageLength = bytesToRead > 8120 ? 8120 : bytesToRead;

                    // Receive may return fewer bytes than asked for; the loop keeps going until
                    // header.Length bytes have arrived.
                    int got = socket.Receive(dataBuffer, messageLength, SocketFlags.Partial);

                    readBytes += got;

                    // A zero-byte read means the peer closed the connection.
                    if (got == 0)
                    {
                        throw new ServerConnectionLostException("Socket lost connection");
                    }
                    var buffer = new byte[got];
                    Array.Copy(dataBuffer, 0, buffer, 0, got);

                    bytesList.AddRange(buffer);
                } while (readBytes < header.Length);

                if (bytesList.Count != header.Length)
                {
                    throw new TcpCommunicationException("Reading bytes error");
                }
            }
            catch (System.IO.IOException)
            {
            // An IOException returns an empty array instead of throwing, and the checksum check
            // then runs on that empty array.
            bytesList.Clear();  
            }
            return bytesList.ToArray();
        }

        /// <summary>
        /// Метод для выполнения в задаче-слушателе
        /// </summary>
        private void ListenInternalVoid(){
            if (__CreateNotificationConnection) {
                ListenInternal(__NotifySocket, __NotifyHeader, __NotifyData, true);
            }
        }

        /// <summary>
        /// Запуск потока обработки сокет-соединения Notification.
        /// </summary>
        /// <param name="raiseEvent">False: метод сработает однократно, иначе - будет трансляция получения сообщений.</param>
        /// <exception cref="ArgumentNullException"><paramref name="socket"/>содержит null.</exception>
        /// <exception cref="ServerConnectionLostException">Соединение с сокетом потеряно.</exception>
        private byte[] ListenInternal(Socket socket, byte[] headerBuffer, byte[] dataBuffer, bool raiseEvent) {
            byte[] bytes = null;
            
            try {

                TcpPacketHeader packetHeader = TcpPacketHeader.Empty;

                while (true) {
                    // Keeps reading headers until a non-empty one arrives.
                    while (TcpPacketHeader.Empty.Equals(packetHeader)) {
                        packetHeader = ReceiveHeader(socket, headerBuffer);
                    }

                    bytes = ReceiveData(socket, dataBuffer, packetHeader);
                    CheckAcceptedData(bytes, packetHeader);

                    // Resets the header so the next iteration reads a fresh header instead of
                    // reusing the old length.
                    packetHeader = TcpPacketHeader.Empty;
                    // With raiseEvent set and a subscriber attached, this loops forever, raising
                    // one event per message. Otherwise it returns after the first message.
                    if (raiseEvent && DataReceived != null) {
                        DataReceived(bytes, new DataReceivedEventArgs(bytes));
                    } else {
                        break;
                    }

                } 
            } catch (SocketException e) {
                throw new ServerConnectionLostException(e.Message, e);
            }
            
            return bytes;
        }

        #region Internal methods

        /// <summary>
        /// Подключение к серверу
        /// </summary>
        public void Listen() {
            if (DataReceived == null) {
                throw new TcpCommunicationException("DataReceived() is null");
            }

            // Stops any running listener before starting a new one, so two threads never read the
            // notify socket at once; errors while stopping are ignored.
            if (__ListenNotifyThreadJob != null && (__ListenNotifyThreadJob.State != ManageableThreadJobState.Idle)) {
                try {
                    __ListenNotifyThreadJob.Stop();
                } catch (Exception) {
                }
            }


            // The listener starts only if ConnectToServer has already created the notify socket.
            if (__NotifySocket != null && __CreateNotificationConnection) {
                __ListenNotifyThreadJob = new ListenThreadJob(this);
                __ListenNotifyThreadJob.Start();
            }
        }
        
        /// <summary>
        /// Отправляет данные в сокет Send-Receive.
        /// И запускает его обработку метод <see cref="ListenInternal"/>
        /// </summary>
        /// <param name="byteData">Данные</param>
        /// <returns>Данные-ответ</returns>
        public byte[] Send(byte[] byteData) {
            if (byteData == null) {
                throw new ArgumentNullException("byteData");
            }

            // The request and its reply share the request/response socket buffers; calls must not
            // overlap.
            SendWithoutAnswer(byteData);
            return WaitForAnswer(__SendReceiveSocket);
        }

        /// <summary>
        /// Отправляет данные в сокет GPIO
        /// И запускает его обработку метод <see cref="ListenInternal"/>
        /// </summary>
        /// <param name="byteData">Данные</param>
        /// <returns>Данные-ответ</returns>
        public byte[] SendToGPIO(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }

            SendHeader(__GPIOSocket, __GPIOHeader, byteData);
            SendData(__GPIOSocket, __GPIOData, byteData);
            return WaitForAnswer(__GPIOSocket);
        }

        /// <summary>
        /// Отправляет данные в сокет Send-Receive, но не запускает его обработку
        /// </summary>
        /// <param name="byteData">Данные</param>
        public void SendWithoutAnswer(byte[] byteData)
        {
            if (byteData == null)
            {
                throw new ArgumentNullException("byteData");
            }
            
            SendHeader(__SendReceiveSocket, __SendReceiveHeader, byteData);
            SendData(__SendReceiveSocket, __SendReceiveData, byteData);
        }

        /// <summary>
        /// Ожидает сообщения с сокета, минуя обработку события
        /// </summary>
        /// <param name="socket">Ожидает сообщения с сокета, минуя обработку события</param>
        /// <returns></returns>

        internal byte[] WaitForAnswer(Socket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            byte[] headerBuffer;
            byte[] dataBuffer;
            // Picks the buffers by reference to the current socket field. A socket left over from
            // before a reconnect matches none of them and throws NotSupportedException.
            if (socket == __SendReceiveSocket)
            {
                headerBuffer = __SendReceiveHeader;
                dataBuffer = __SendReceiveData;
            }
            else if (socket == __NotifySocket)
            {
                headerBuffer = __NotifyHeader;
                dataBuffer = __NotifyData;
            }
            else if (socket == __GPIOSocket)
            {
                headerBuffer = __GPIOHeader;
                dataBuffer = __GPIOData;
            }
            else
            {
                throw new NotSupportedException(socket.ToString());
            }
            

            return ListenInternal(socket, headerBuffer, dataBuffer, false);         
        }

        /// <summary>
        /// Приостанавливает обработчик сокета и закрывает его
        /// </summary>
        public void Stop()
        {
            if (__ListenNotifyThreadJob != null) { 
                __ListenNotifyThreadJob.Stop();
            }

            __ListenNotifyThreadJob = null;

            DisconnectSocket(__SendReceiveSocket);
            DisconnectSocket(__NotifySocket);
            DisconnectSocket(__GPIOSocket);
        }

        /// <summary>
        /// Отправляет данные в Notify-сокет.
        /// Notify-сокет используется только для посылки сообщения. Чтение сообщений
        /// с этого сокета производится всегда.
        /// </summary>
        /// <param name="byteData">Данные</param>
        /// <exception cref="ArgumentNullException"><paramref name="byteData"/>содержит null.</exception>
        /// <exception cref="SendBytesException">Ошибка при отправке данных</exception> 
        public void Notify(byte[] byteData) {
            if (byteData == null) {
                throw new ArgumentNullException("byteData");
            }

            SendHeader(__NotifySocket, __NotifyHeader, byteData);
            SendData(__NotifySocket, __NotifyData, byteData);
        }

        /// <summary>
        /// Устанавливает соединение с сервером
        /// </summary>
        public void ConnectToServer() {
            ConnectSocket(ref __GPIOSocket, __GPIOPort);
            // GPIO replies use a 15000 ms receive timeout, and request/response uses 3000000 ms.
            // The notify socket keeps the default, which is infinite.
            __GPIOSocket.ReceiveTimeout = GPIO_RECEIVE_TIMEOUT;

          

            ConnectSocket(ref __SendReceiveSocket, __SendRecievePort);
            __SendReceiveSocket.ReceiveTimeout = RECEIVE_TIMEOUT;

            if (__CreateNotificationConnection) {
                ConnectSocket(ref __NotifySocket, __NotifyPort);
            }
        }

        #endregion

        /// <summary>
        /// Задача-слушатель сокета
        /// </summary>
		[ManageableJobStopable]
		internal class ListenThreadJob : ManagableThreadJob {
            /// <summary>
            /// Gateway
            /// </summary>
		    private readonly TcpPacketGateway __Gateway;

            /// <summary>
            /// Создает задачу-слушатель с указанным Gateway
            /// </summary>
            /// <param name="gateway">Gateway</param>
		    internal ListenThreadJob(TcpPacketGateway gateway) {
                if (gateway == null) {
                    throw new ArgumentNullException("gateway");
                }
                
                __Gateway = gateway;
            }

            protected override void JobProc(object Context) {
                try {                    
                    __Gateway.ListenInternalVoid();
                } catch (ThreadAbortException) {
                   // ResetAbort lets the thread finish normally after Stop aborts it while it is
                   // blocked in Receive.
                   Thread.ResetAbort();
                }

				return;
            }

            /// <summary>
            /// Запускает задачу
            /// </summary>
            internal void Start() {
                base.Start(null);
            }

            /// <summary>
            /// Прерывает поток и вызывает базовую остановку задачи
            /// </summary>
            public override void Stop() {
                // Aborts first so a blocking Receive in ListenInternal is interrupted before the
                // base stop runs.
                __TargetThread.Abort();
                base.Stop();
            }
		}
    }
}
