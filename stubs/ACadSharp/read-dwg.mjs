// Part of the stand-in for ACadSharp (see DwgReader.cs): reads one DWG with @mlightcad/libredwg-web and prints
// as JSON what the replacement builds its CadDocument from: the version, LibreDWG's error code, the layers,
// the block records and the model-space entities.
import { LibreDwg } from '@mlightcad/libredwg-web';
import { readFileSync } from 'node:fs';

const libredwg = await LibreDwg.create();
libredwg.FS.writeFile('/input.dwg', readFileSync(process.argv[2]));
const result = libredwg.dwg_read_file('/input.dwg');
const version = libredwg.dwg_get_version_type(result.data).hdr;
const database = libredwg.convert(result.data);
libredwg.dwg_free(result.data);

const records = database.tables.BLOCK_RECORD.entries;
const model = records.find(record => record.name.toUpperCase() === '*MODEL_SPACE');
process.stdout.write(JSON.stringify({
  version,
  error: result.error,
  layers: database.tables.LAYER.entries,
  blocks: records.filter(record => record !== model),
  // ATTRIB copies are owned by their INSERT, so this keeps each attribute once, inside its insert.
  entities: database.entities.filter(entity => model && entity.ownerBlockRecordSoftId === model.handle),
}, (key, value) => (key === 'xdata' ? undefined : value)));
