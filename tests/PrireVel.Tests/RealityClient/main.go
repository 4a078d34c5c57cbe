// A REALITY client as Xray (1.8) speaks it, for the tests: a Chrome ClientHello from uTLS whose
// session id carries the sealed client version, time and short id, the check of the HMAC-signed
// certificate, then one VLESS request (tcp, udp, mux or vision) whose payload it sends to the
// target and whose answer it prints.
package main

import (
	"bytes"
	"crypto/aes"
	"crypto/cipher"
	"crypto/ed25519"
	"crypto/hmac"
	"crypto/sha256"
	"crypto/sha512"
	"crypto/x509"
	"encoding/base64"
	"encoding/binary"
	"encoding/hex"
	"flag"
	"fmt"
	"io"
	"net"
	"os"
	"strconv"
	"time"

	utls "github.com/refraction-networking/utls"
	"golang.org/x/crypto/hkdf"
)

func fail(format string, args ...interface{}) {
	fmt.Fprintf(os.Stderr, format+"\n", args...)
	os.Exit(1)
}

func main() {
	server := flag.String("server", "", "host:port of the REALITY server")
	sni := flag.String("sni", "", "server name")
	publicKey := flag.String("pbk", "", "server public key, base64url")
	shortID := flag.String("sid", "", "short id, hex")
	id := flag.String("id", "", "VLESS user id")
	mode := flag.String("mode", "tcp", "tcp, udp, mux or vision")
	target := flag.String("target", "", "IPv4:port the server relays to")
	payload := flag.String("payload", "hello", "bytes to send")
	stall := flag.String("stall", "", "mux: IPv4:port of a session opened first, whose connect does not finish")
	flag.Parse()

	conn, err := net.DialTimeout("tcp", *server, 10*time.Second)
	if err != nil {
		fail("dial: %v", err)
	}
	conn.SetDeadline(time.Now().Add(20 * time.Second))
	serverKey, _ := base64.RawURLEncoding.DecodeString(*publicKey)
	sid, _ := hex.DecodeString(*shortID)

	var authKey []byte
	verified := false
	config := &utls.Config{
		ServerName:             *sni,
		InsecureSkipVerify:     true,
		SessionTicketsDisabled: true,
		VerifyPeerCertificate: func(raw [][]byte, _ [][]*x509.Certificate) error {
			certificate, err := x509.ParseCertificate(raw[0])
			if err != nil {
				return err
			}
			if key, ok := certificate.PublicKey.(ed25519.PublicKey); ok {
				mac := hmac.New(sha512.New, authKey)
				mac.Write(key)
				verified = bytes.Equal(mac.Sum(nil), certificate.Signature)
			}
			return nil
		},
	}
	tlsConn := utls.UClient(conn, config, utls.HelloChrome_Auto)
	if err := tlsConn.BuildHandshakeState(); err != nil {
		fail("hello: %v", err)
	}
	hello := tlsConn.HandshakeState.Hello
	hello.SessionId = make([]byte, 32)
	copy(hello.Raw[39:], hello.SessionId)
	hello.SessionId[0], hello.SessionId[1], hello.SessionId[2] = 1, 8, 0
	binary.BigEndian.PutUint32(hello.SessionId[4:], uint32(time.Now().Unix()))
	copy(hello.SessionId[8:], sid)
	authKey = tlsConn.HandshakeState.State13.EcdheParams.SharedKey(serverKey)
	if _, err := hkdf.New(sha256.New, authKey, hello.Random[:20], []byte("REALITY")).Read(authKey); err != nil {
		fail("hkdf: %v", err)
	}
	block, _ := aes.NewCipher(authKey)
	aead, _ := cipher.NewGCM(block)
	aead.Seal(hello.SessionId[:0], hello.Random[20:], hello.SessionId[:16], hello.Raw)
	copy(hello.Raw[39:], hello.SessionId)
	if err := tlsConn.Handshake(); err != nil {
		fail("handshake: %v", err)
	}
	if !verified {
		fail("REALITY: the server's certificate is not signed with the auth key")
	}

	uuid, _ := hex.DecodeString(stripDashes(*id))
	host, portText, _ := net.SplitHostPort(*target)
	port, _ := strconv.Atoi(portText)
	address := append([]byte{byte(port >> 8), byte(port), 1}, net.ParseIP(host).To4()...)
	data := []byte(*payload)

	request := append([]byte{0}, uuid...)
	command := map[string]byte{"tcp": 1, "vision": 1, "udp": 2, "mux": 3}[*mode]
	if *mode == "vision" {
		flow := "xtls-rprx-vision"
		request = append(request, byte(2+len(flow)), 0x0a, byte(len(flow)))
		request = append(request, flow...)
	} else {
		request = append(request, 0)
	}
	request = append(request, command)
	switch *mode {
	case "tcp":
		request = append(append(request, address...), data...)
	case "udp":
		request = append(append(request, address...), byte(len(data)>>8), byte(len(data)))
		request = append(request, data...)
	case "mux":
		if *stall != "" {
			// New TCP session 2 to the stalling target, with no data.
			stallHost, stallPort, _ := net.SplitHostPort(*stall)
			p, _ := strconv.Atoi(stallPort)
			meta := append([]byte{0, 2, 1, 0, 1, byte(p >> 8), byte(p), 1}, net.ParseIP(stallHost).To4()...)
			request = append(append(request, 0, byte(len(meta))), meta...)
		}
		// New TCP session 1 to the target with the payload, as Mux.Cool frames it.
		meta := append([]byte{0, 1, 1, 1, 1}, address...)
		request = append(request, byte(len(meta)>>8), byte(len(meta)))
		request = append(append(request, meta...), byte(len(data)>>8), byte(len(data)))
		request = append(request, data...)
	case "vision":
		// The first Vision frame: the user id, then continue, content and padding lengths.
		request = append(append(request, address...), uuid...)
		request = append(request, 0, byte(len(data)>>8), byte(len(data)), 0, 7)
		request = append(append(request, data...), make([]byte, 7)...)
	}
	if _, err := tlsConn.Write(request); err != nil {
		fail("write: %v", err)
	}
	response := make([]byte, 2)
	if _, err := io.ReadFull(tlsConn, response); err != nil {
		fail("response: %v", err)
	}
	var answer []byte
	switch *mode {
	case "tcp":
		answer = read(tlsConn, len(data))
	case "udp":
		length := read(tlsConn, 2)
		answer = read(tlsConn, int(length[0])<<8|int(length[1]))
	case "mux":
		for len(answer) < len(data) {
			meta := read(tlsConn, int(binary.BigEndian.Uint16(read(tlsConn, 2))))
			if meta[3]&1 == 1 {
				answer = append(answer, read(tlsConn, int(binary.BigEndian.Uint16(read(tlsConn, 2))))...)
			}
		}
	case "vision":
		frame := read(tlsConn, 21)
		if !bytes.Equal(frame[:16], uuid) {
			fail("vision: the first frame does not carry the user id")
		}
		answer = read(tlsConn, int(binary.BigEndian.Uint16(frame[17:])))
		read(tlsConn, int(binary.BigEndian.Uint16(frame[19:])))
	}
	fmt.Print(string(answer))
}

func read(conn io.Reader, count int) []byte {
	buffer := make([]byte, count)
	if _, err := io.ReadFull(conn, buffer); err != nil {
		fail("read: %v", err)
	}
	return buffer
}

func stripDashes(text string) string {
	return string(bytes.ReplaceAll([]byte(text), []byte("-"), nil))
}
