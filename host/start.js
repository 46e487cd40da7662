// The start: loads the bridge into edge-js and hands it the calls typed on standard input,
// one line each, as "functionName data"; each answer is printed as one JSON line.
process.env.EDGE_USE_CORECLR = '1';
const path = require('path');
const readline = require('readline');
const edge = require('edge-js');

const invoke = edge.func({
    assemblyFile: path.join(__dirname, '../src/SdpCommunicationBridge/bin/Debug/net10.0/SdpCommunicationBridge.dll'),
    typeName: 'SdpCommunicationBridge.Startup',
    methodName: 'Invoke'
});

(async () => {
    for await (const line of readline.createInterface({ input: process.stdin })) {
        const space = line.indexOf(' ');
        const functionName = space < 0 ? line : line.slice(0, space);
        const data = space < 0 ? '' : line.slice(space + 1);
        // edge-js throws at once when Invoke fails before it awaits, and the promise takes that too.
        console.log(await new Promise((resolve, reject) =>
            invoke({ functionName, data }, (error, result) => error ? reject(error) : resolve(result)))
            .then(result => JSON.stringify(result), error => 'error: ' + String(error.message || error).split('\n')[0]));
    }
    // The watchdog thread keeps the runtime alive, so the end of input ends the process.
    process.exit(0);
})();
